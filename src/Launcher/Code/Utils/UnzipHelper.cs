/*
 * Extracts a zip archive into a folder on a thread-pool thread, reports progress per extracted
 * file and deletes the archive once everything is written. Each entry's target path is resolved
 * and must stay inside the output folder; folder entries only create folders, and file entries
 * replace any existing file of the same name. Cancellation through the given source is checked
 * before each entry and after each copied chunk. On cancellation or error the exception reaches
 * the caller, files already written stay, and the archive is kept.
 */
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Code.Utils;
/// <summary>
/// 解压缩辅助类
/// </summary>
public static class UnzipHelper
{
    /// <summary>
    /// 解压缩zip文件
    /// </summary>
    /// <param name="zipFilePath"></param>
    /// <param name="outDir"></param>
    /// <param name="fileCount"></param>
    /// <param name="cts"></param>
    /// <param name="onProgress"></param>
    /// <returns></returns>
    public static async Task UnzipAsync(string zipFilePath, string outDir, int fileCount, CancellationTokenSource cts, Action<long, long> onProgress = null)
    {
        // Both paths are checked by PathHelper before anything is opened; the exception carries
        // only the parameter name.
        if (PathHelper.GetPathType(zipFilePath) != PathType.FilePath)
        {
            throw new ArgumentException(nameof(zipFilePath));
        }
        if (PathHelper.GetPathType(outDir) != PathType.FolderPath)
        {
            throw new ArgumentException(nameof(outDir));
        }
        try
        {
            await Task.Run(() =>
            {
                using ZipArchive archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Read, Encoding.UTF8);
                string baseDir = Path.GetFullPath(outDir);
                // The trailing separator stops a sibling such as C:\out2 from passing the prefix
                // test for C:\out.
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
                {
                    baseDir += Path.DirectorySeparatorChar;
                }
                long index = 0;
                foreach (var entry in archive.Entries)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    // With outDir C:\out, the entry ../evil.txt resolves to C:\evil.txt, fails the
                    // prefix test and aborts the whole extraction with a SecurityException.
                    string fullPath = Path.GetFullPath(Path.Combine(outDir, entry.FullName));
                    if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SecurityException($"Illegal path acces: {outDir}");
                    }
                    // Zip entry names use forward slashes, so a trailing / marks a folder entry.
                    if (entry.FullName.EndsWith('/'))//说明这个条目是目录
                    {
                        PathHelper.CheckAndCompletePath(fullPath);
                    }
                    else
                    {
                        PathHelper.CheckAndCompletePath(Path.GetDirectoryName(fullPath));
                        // An existing file is deleted first, so the new content fully replaces it.
                        if (File.Exists(fullPath))
                        {
                            File.Delete(fullPath);
                        }
                        using Stream source = entry.Open();
                        using FileStream destination = File.Create(fullPath);
                        // Copied in 80 KB chunks, so a large entry can be cancelled partway
                        // through.
                        byte[] buffer = new byte[81920];
                        int bytesRead;
                        while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cts.Token.ThrowIfCancellationRequested();
                            destination.Write(buffer, 0, bytesRead);
                        }
                        // Only file entries are counted, and fileCount comes from the caller, so
                        // the two numbers line up only if the caller counted the archive's files.
                        index++;
                        onProgress?.Invoke(index, fileCount);
                    }
                }
            },cts.Token);
            // Reached only after every entry has been extracted without an exception.
            File.Delete(zipFilePath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and all other errors are rethrown unchanged.
            throw;
        }
        catch (Exception)
        {
            throw;
        }
    }
}//Class_end
