/*
 * Starts one shared local server through StandInServer.Create on first use. It gives tests helpers
 * that point the static AppData at that server and build GameModel objects for it. The assembly
 * attribute turns off parallel runs because tests share static state. The server is not stopped
 * here and serves the whole run.
 */
using System.Runtime.CompilerServices;
using Launcher.Code.Module;
using Launcher.Code.ViewModel;
using LauncherServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

// 这些测试共用静态的 AppData、GameData 和 UpdateManager，不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;
/// <summary>
/// 测试辅助：在进程内启动 stubs/LauncherServer 替身服务器（127.0.0.1 随机端口），整个测试运行共用一个
/// </summary>
public static class TestServer
{
    /// <summary>
    /// Lazy starts the server once even with several callers. Port 0 picks a free port, Urls then
    /// holds the bound address, and a slash is appended so callers can add relative paths.
    /// </summary>
    private static readonly Lazy<string> m_Url = new Lazy<string>(() =>
    {
        WebApplication app = StandInServer.Create(new[] { "--urls", "http://127.0.0.1:0" });
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First() + "/";
    });

    /// <summary>
    /// 服务器地址，以 / 结尾
    /// </summary>
    public static string Url => m_Url.Value;

    /// <summary>
    /// 使用替身服务器上的启动器
    /// </summary>
    public static void UseSampleLauncher()
    {
        AppData.ApiUrl = Url;
        AppData.LauncherId = "sample-launcher";
    }

    /// <summary>
    /// 按 BackstageManager.GetGames 的方式设置一个游戏，游戏目录放在新的临时目录里
    /// </summary>
    public static GameModel NewGame(int id, string englishName, string localVersion, string newestVersion)
    {
        // GameModel 的构造函数读取 WPF 画刷，这台测试机没有 WPF，所以不经构造函数创建
        GameModel game = (GameModel)RuntimeHelpers.GetUninitializedObject(typeof(GameModel));
        // No constructor or field initializer ran, so only the properties set below hold values;
        // the rest keep their defaults.
        game.Id = id;
        game.EnglishName = englishName;
        game.LocalVersion = localVersion;
        game.NewestVersion = newestVersion;
        // Follows the server's cdn/<name>/Windows/ layout, which the download tests' package paths
        // also use.
        game.CdnUrl = Url + "cdn/" + englishName + "/Windows/";
        game.GameDir = Path.Combine(Path.GetTempPath(), "LauncherTests", Guid.NewGuid().ToString("N"), englishName);
        game.GamePersistentDataDir = Path.Combine(game.GameDir, englishName + "_Data", "StreamingAssets");
        // PathHelper 建文件夹时调用 Windows 专有的 ACL 接口，在这台测试机上会抛异常，所以先把文件夹建好
        Directory.CreateDirectory(game.GamePersistentDataDir);
        return game;
    }
}
