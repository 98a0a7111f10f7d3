/*
 * Exercises HttpDownloader, MD5Helper and UnzipHelper over real HTTP: TestServer's static cdn
 * folder serves normal downloads, and FlakyCdn serves cut or stalled connections. Each test writes
 * into a new GUID-named folder under the temp directory, so tests do not share files. Every
 * download goes through one helper that creates and disposes the downloader and its token source.
 * Results are checked by their result type and by comparing the saved bytes with the same package
 * in the test output directory.
 */
using System.IO.Compression;
using System.Security;
using Launcher.Code.Utils;
using Xunit;

namespace Launcher.Tests;
public class DownloadAndUnzipTests
{
    /// <summary>
    /// Works both after TestServer.Url and under AppContext.BaseDirectory, because the in-process
    /// server serves its cdn folder from that directory under /cdn.
    /// </summary>
    private const string FULL_PACKAGE = "cdn/StarVoyage/Windows/1.0.0/StarVoyage_1.0.0_full.zip";

    private static string NewDir()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "LauncherTests", Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>
    /// The timeout test passes 1, well below FlakyCdn's 5000 ms stall.
    /// </summary>
    private static async Task<DownloadResult> Download(string url, string savePath, string md5, int timeout = 10)
    {
        using HttpDownloader downloader = new HttpDownloader(url, savePath, md5, timeout: timeout);
        using CancellationTokenSource cts = new CancellationTokenSource();
        return await downloader.DownloadAsync(cts);
    }

    [Fact]
    public async Task HttpDownloader_WrongMD5IsVerifyFailed_AndAMissingFileIsException()
    {
        string savePath = Path.Combine(NewDir(), "package.zip");

        // A fixed expected MD5 gives VerifyFailed, and neither the target nor its .tmp file may
        // remain.
        DownloadResult result = await Download(TestServer.Url + FULL_PACKAGE, savePath, "00000000000000000000000000000000");
        Assert.Equal(DownloadResultType.VerifyFailed, result.type);
        Assert.False(File.Exists(savePath));
        Assert.False(File.Exists(savePath + ".tmp"));

        // A path that is not in the cdn folder is expected to end as Exception rather than
        // VerifyFailed.
        result = await Download(TestServer.Url + "cdn/StarVoyage/Windows/9.9.9/missing.zip", savePath, null);
        Assert.Equal(DownloadResultType.Exception, result.type);
    }

    [Fact]
    public async Task HttpDownloader_ResumesFromTheTempFile()
    {
        string local = Path.Combine(AppContext.BaseDirectory, FULL_PACKAGE);
        byte[] bytes = File.ReadAllBytes(local);
        string savePath = Path.Combine(NewDir(), "package.zip");
        // Seeds the .tmp file with the first 100 bytes. The download is expected to continue from
        // it and still produce exactly the whole package.
        File.WriteAllBytes(savePath + ".tmp", bytes[..100]);

        DownloadResult result = await Download(TestServer.Url + FULL_PACKAGE, savePath, MD5Helper.GetFileMD5(local));

        Assert.Equal(DownloadResultType.Completed, result.type);
        Assert.Equal(bytes, File.ReadAllBytes(savePath));
    }

    [Fact]
    public async Task HttpDownloader_RetriesAConnectionCutMidway_AndResumes()
    {
        string local = Path.Combine(AppContext.BaseDirectory, FULL_PACKAGE);
        byte[] bytes = File.ReadAllBytes(local);
        // The first request gets half the bytes and is then aborted. Later requests are answered
        // normally with Range support, so the retry must finish the file.
        string url = await FlakyCdn.Start(bytes, null, "cut");
        string savePath = Path.Combine(NewDir(), "package.zip");

        DownloadResult result = await Download(url, savePath, MD5Helper.GetFileMD5(local));

        Assert.Equal(DownloadResultType.Completed, result.type);
        Assert.Equal(bytes, File.ReadAllBytes(savePath));
    }

    [Fact]
    public async Task HttpDownloader_RetriesAfterTheServerCheckOrTheDownloadTimesOut()
    {
        byte[] bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, FULL_PACKAGE));
        // Request 1 stalls, request 2 is answered and request 3 stalls. With timeout 1, both
        // stalls must time out and be retried for the download to complete.
        string url = await FlakyCdn.Start(bytes, "stall", null, "stall");
        string savePath = Path.Combine(NewDir(), "package.zip");

        DownloadResult result = await Download(url, savePath, null, 1);

        Assert.Equal(DownloadResultType.Completed, result.type);
        Assert.Equal(bytes, File.ReadAllBytes(savePath));
    }

    [Fact]
    public void MD5Helper_StrongHashIsPlainHex()
    {
        // Expects exactly 32 uppercase hex digits with no separators.
        Assert.Matches("^[0-9A-F]{32}$", MD5Helper.GetStrongMD5Hash("1"));
    }

    [Fact]
    public async Task UnzipHelper_RefusesAnEntryThatClimbsOutOfTheFolder()
    {
        string dir = NewDir();
        string outDir = Directory.CreateDirectory(Path.Combine(dir, "Game")).FullName;
        string zipPath = Path.Combine(dir, "evil.zip");
        // The only entry is named ../outside.txt, which would resolve to dir, outside outDir.
        using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            using StreamWriter writer = new StreamWriter(archive.CreateEntry("../outside.txt").Open());
            writer.Write("outside");
        }

        // UnzipHelper must throw SecurityException and write nothing outside the target folder.
        await Assert.ThrowsAsync<SecurityException>(() => UnzipHelper.UnzipAsync(zipPath, outDir, 1, new CancellationTokenSource()));
        Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
    }
}
