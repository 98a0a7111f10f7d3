/*
 * Works out where the launcher keeps its writable data and makes sure those folders exist.
 * Initialize must run before AppStoreDir, GamesDir or GamesResourcesDir are read. AppResourcesDir
 * is computed on each read and always points at the install folder's Resources, wherever the data
 * is stored.
 */
using System.IO;
using Launcher.Code.Utils;

namespace Launcher.Code.Module;
public static class AppPath
{
    /// <summary>
    /// App目录
    /// </summary>
    public static string AppDir { get; private set; }

    /// <summary>
    /// App存储目录
    /// </summary>
    public static string AppStoreDir { get; private set; }

    /// <summary>
    /// App资源目录
    /// </summary>
    public static string AppResourcesDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

    /// <summary>
    /// 游戏资源目录
    /// </summary>
    public static string GamesResourcesDir { get; private set; }

    /// <summary>
    /// 游戏下载之后存放的目录
    /// </summary>
    public static string GamesDir { get; private set; }

    public static void Initialize()
    {
        // App目录
        AppDir = AppDomain.CurrentDomain.BaseDirectory;
        // With SystemDrive C: the root becomes C:\, and an install in C:\Program Files\Launcher\
        // has that root, so data goes to the roaming application data folder; an install on D:\
        // keeps data next to the executable.
        string systemDrive = Environment.GetEnvironmentVariable("SystemDrive") + "\\";
        // 启动器安装到系统盘（例如 C:），为了让启动器有写入文件权限，就选择用户目录作为脚本存储目录
        if (Path.GetPathRoot(AppDir).Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
        {
            AppStoreDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SampleGameLauncher");
            PathHelper.CheckAndCompletePath(AppStoreDir);
        }
        else
        {
            AppStoreDir = AppDir;
        }

        // 游戏资源目录
        GamesResourcesDir = Path.Combine(AppStoreDir, "GameResources");
        // Both game folders live under AppStoreDir and are created here, before any game is
        // listed.
        PathHelper.CheckAndCompletePath(GamesResourcesDir);

        // 游戏下载之后存放的目录
        GamesDir = Path.Combine(AppStoreDir, "Games");
        PathHelper.CheckAndCompletePath(GamesDir);
    }
}//Class_end
