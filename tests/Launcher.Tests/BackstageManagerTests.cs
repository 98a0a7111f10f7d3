/*
 * Tests BackstageManager against the shared local server from TestServer. Init and GetVersion are
 * expected to return an empty string on success and a message otherwise, and to write their
 * results into the static AppData and GameData.
 */
using Launcher.Code.Manager;
using Launcher.Code.Module;
using Launcher.Code.Utils;
using Xunit;

namespace Launcher.Tests;
public class BackstageManagerTests
{
    [Fact]
    public async Task Init_SetsNewestVersionAndDownloadUrl_AndUnknownLauncherGetsTheServerMessage()
    {
        TestServer.UseSampleLauncher();
        CancellationTokenSource cts = CancellationTokenSourcePool.TakeCts();

        // The expected URL is TestServer.Url plus cdn/Launcher/ because the server replaces {host}
        // in its answers with its own scheme and host.
        Assert.Equal(string.Empty, await BackstageManager.Init(cts));
        Assert.Equal("1.1.1", AppData.NewestVersion);
        Assert.Equal(TestServer.Url + "cdn/Launcher/", AppData.DownloadUrl);

        // The server answers an unknown id with code 0 and this msg, which Init is expected to
        // return unchanged.
        AppData.LauncherId = "unknown-launcher";
        Assert.Equal("启动器不存在：unknown-launcher", await BackstageManager.Init(cts));
        CancellationTokenSourcePool.ReturnCts(cts);
    }

    [Fact]
    public async Task GetVersion_SetsAListedGamesNewestVersion_AndAnUnlistedIdIsNotFound()
    {
        TestServer.UseSampleLauncher();
        // Games is static and shared between tests, so it is cleared before and after, and
        // GetVersion finds the game there.
        GameData.Games.Clear();
        GameData.Games.Add(TestServer.NewGame(1, "StarVoyage", "1.0.0", "1.0.0"));

        Assert.Equal(string.Empty, await BackstageManager.GetVersion(1));
        Assert.Equal("1.0.1", GameData.GetGame(1).NewestVersion);

        // 服务器有 2 号游戏，但游戏列表里没有
        Assert.Equal(LanguageManager.Get("gameNotFound"), await BackstageManager.GetVersion(2));
        GameData.Games.Clear();
    }

    [Fact]
    public async Task HttpRequester_PostWithNoRetriesStillSendsOnce()
    {
        // 替身服务器的 launcher/init 只接受 GET，所以 POST 得到 405
        using HttpRequester requester = new HttpRequester(0);

        // With zero retries the POST must still be sent once, so the server's 405 surfaces as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => requester.PostAsync(TestServer.Url + "launcher/init", "{}", null));
    }
}
