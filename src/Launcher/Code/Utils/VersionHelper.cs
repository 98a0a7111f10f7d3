/*
 * Reads and writes a game's local version.txt and compares version strings. SameVersion is plain
 * string equality. VersionCanUpdate parses up to three dot-separated numeric parts, pads missing
 * parts with zero and compares them starting from the first part.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Code.Utils;
/// <summary>
/// 版本日志实体
/// </summary>
public struct VersionUpdateInfo
{
    public string version;
    public string fileMD5;
    public int fileCount;
    public string updateType;
    public string fileName;

    public VersionUpdateInfo(string version, string fileMD5, int fileCount, string updateType, string fileName)
    {
        this.version = version;
        this.fileMD5 = fileMD5;
        this.fileCount = fileCount;
        this.updateType = updateType;
        this.fileName = fileName;
    }
}

/// <summary>
/// 版本辅助类
/// </summary>
public static class VersionHelper
{
    /// <summary>
    /// 本地版本号文件名
    /// </summary>
    private const string VERSION_FILE_NAME = "version.txt";

    /// <summary>
    /// 读取本地版本文件
    /// </summary>
    /// <returns></returns>
    public static async Task<string> ReadLocalVersionAsync(string dir, CancellationTokenSource cts = null)
    {
        // A null, empty or missing folder yields null rather than an exception.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
        {
            return null;
        }
        string filePath = Path.Combine(dir, VERSION_FILE_NAME);
        return await FileHelper.ReadTextAsync(filePath, cts);
    }

    /// <summary>
    /// 写入本地版本文件
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    public static async Task<bool> WriteLocalVersionAsync(string version,string dir, CancellationTokenSource cts = null)
    {
        // Nothing is written for an empty version or folder; otherwise the result comes from
        // FileHelper.WriteTextAsync.
        if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(dir))
        {
            return false;
        }
        string filePath = Path.Combine(dir, VERSION_FILE_NAME);
        return await FileHelper.WriteTextAsync(filePath, version, cts);
    }

    /// <summary>
    /// 版本号是否相同
    /// </summary>
    /// <param name="version1"></param>
    /// <param name="version2"></param>
    /// <returns></returns>
    public static bool SameVersion(string version1, string version2)
    {
        // Empty or null on either side counts as different, even when both sides are empty.
        if (string.IsNullOrEmpty(version1) || string.IsNullOrEmpty(version2))
        {
            return false;
        }
        return version1 == version2;
    }

    /// <summary>
    /// 切割解析版本号
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    private static int[] SpliteVersion(string version)
    {
        string[] arr = version.Split('.');
        if (arr.Length == 0 || arr.Length > 3)
        {
            throw new Exception("版本号格式错误，版本号=" + version);
        }
        int[] codes = Array.ConvertAll(arr, s => int.Parse(s));
        //不足三段的版本号补0，例如1.2即1.2.0
        Array.Resize(ref codes, 3);
        // 1.2 becomes [1, 2, 0].
        return codes;
    }

    /// <summary>
    /// 解析并比较版本号（是否可以确认是更新版本）
    /// </summary>
    /// <param name="version">要解析的版本号</param>
    /// <param name="local">本地的版本号</param>
    /// <returns>true：表示新版本，可更新</returns>
    public static bool VersionCanUpdate(string version, string local)
    {
        // The new version is parsed before the local check, so an unparseable new version throws
        // even when nothing is installed.
        int[] newVersionCode = SpliteVersion(version);
        // No local version means any version can be installed, so it counts as an update.
        if (string.IsNullOrEmpty(local))
        {
            return true;
        }
        int[] oldVersionCode = SpliteVersion(local);

        // Compared part by part from the first: 1.10.0 against 1.9.5 differs at the second part
        // and 10 > 9, so true; 2.0 against 2.0.0 is equal throughout and gives false.
        for (int i = 0; i < 3; i++)
        {
            if (newVersionCode[i] != oldVersionCode[i])
            {
                return newVersionCode[i] > oldVersionCode[i];
            }
        }
        return false;
    }
}//Class_end
