/*
 * Drives UpdateManager end to end against the local server, calling it only on UiThread as the
 * launcher's buttons do. Each test then checks the installed files, settings.txt and version.txt
 * in the persistent data folder, and the GameModel. Each test has its own game id and temp folder.
 * Completion is detected by polling until GetUpdater returns null. StartUpdater's codes seen here
 * are 0 for started, 2 for a game already updating, and 1 once the MeanWhileUpdate limit is
 * reached.
 */
using Launcher.Code.Manager;
using Launcher.Code.Module;
using Launcher.Code.Utils;
using Launcher.Code.ViewModel;
using Xunit;

namespace Launcher.Tests;
public class UpdaterTests
{
    /// <summary>
    /// 像下载/更新按钮那样在界面线程开始更新，返回错误码
    /// </summary>
    private static Task<int> Start(GameModel game)
    {
        return UiThread.Ins.Invoke(() => UpdateManager.StartUpdater(game));
    }

    /// <summary>
    /// 开始更新，等更新器离开 UpdateManager
    /// </summary>
    private static async Task<Updater> UpdateAndWait(GameModel game)
    {
        // Starting and fetching happen in one callback, so no update continuation can run on
        // UiThread in between and the updater is caught before it leaves.
        Updater updater = await UiThread.Ins.Invoke(() =>
        {
            Assert.Equal(0, UpdateManager.StartUpdater(game));
            return UpdateManager.GetUpdater(game.Id);
        });
        await WaitUntilGone(game.Id);
        return updater;
    }

    private static async Task WaitUntilGone(int gameId)
    {
        // Polls every 100 ms for up to 300 checks, about 30 seconds, then asserts the updater is
        // gone.
        for (int i = 0; i < 300 && await UiThread.Ins.Invoke(() => UpdateManager.GetUpdater(gameId)) != null; i++)
        {
            await Task.Delay(100);
        }
        Assert.Null(await UiThread.Ins.Invoke(() => UpdateManager.GetUpdater(gameId)));
    }

    private static string Settings(GameModel game)
    {
        return File.ReadAllText(Path.Combine(game.GamePersistentDataDir, "settings.txt"));
    }

    private static string VersionFile(GameModel game)
    {
        return File.ReadAllText(Path.Combine(game.GamePersistentDataDir, "version.txt"));
    }

    [Fact]
    public async Task FreshInstall_DownloadsFullAndPatch_AndWritesTheNewestVersion()
    {
        // With no local version, the install must leave StarVoyage.exe, 1.0.1 in both version
        // files and no zip behind.
        GameModel game = TestServer.NewGame(11, "StarVoyage", null, "1.0.1");

        await UpdateAndWait(game);

        Assert.True(File.Exists(Path.Combine(game.GameDir, "StarVoyage.exe")));
        Assert.Equal("version=1.0.1\n", Settings(game));
        Assert.Equal("1.0.1", VersionFile(game));
        Assert.Equal("1.0.1", game.LocalVersion);
        Assert.Empty(Directory.GetFiles(game.GameDir, "*.zip"));
    }

    [Fact]
    public async Task InstalledVersion_AppliesOnlyThePatch()
    {
        // From 1.0.0 only the patch applies, so no ForestCabin.exe appears, yet both files end at
        // 1.0.1.
        GameModel game = TestServer.NewGame(12, "ForestCabin", "1.0.0", "1.0.1");

        await UpdateAndWait(game);

        Assert.False(File.Exists(Path.Combine(game.GameDir, "ForestCabin.exe")));
        Assert.Equal("version=1.0.1\n", Settings(game));
        Assert.Equal("1.0.1", VersionFile(game));
        Assert.Equal("1.0.1", game.LocalVersion);
    }

    [Fact]
    public async Task NewestVersionNotInTheLog_FailsBeforeAnyDownload()
    {
        // The game folder must stay empty and LocalVersion must stay 1.0.0, with a tip starting
        // with the updateFailed text.
        GameModel game = TestServer.NewGame(13, "StarVoyage", "1.0.0", "1.0.2");

        Updater updater = await UpdateAndWait(game);

        Assert.Empty(Directory.GetFiles(game.GameDir, "*", SearchOption.AllDirectories));
        Assert.Equal("1.0.0", game.LocalVersion);
        Assert.StartsWith(LanguageManager.Get("updateFailed"), updater.UpdateTip);
    }

    [Fact]
    public async Task PauseRightAfterStart_ThenStartAgain_Completes()
    {
        GameModel game = TestServer.NewGame(14, "StarVoyage", null, "1.0.1");

        // Pausing in the same callback as starting tests a pause before the first step runs. A
        // later StartUpdater resumes it with code 0.
        Updater updater = await UiThread.Ins.Invoke(() =>
        {
            Assert.Equal(0, UpdateManager.StartUpdater(game));
            Assert.True(UpdateManager.PauseUpdater(game.Id));
            return UpdateManager.GetUpdater(game.Id);
        });
        Assert.True(updater.IsPause);
        Assert.Equal(LanguageManager.Get("updatePaused"), updater.UpdateTip);

        Assert.Equal(0, await Start(game));
        await WaitUntilGone(game.Id);

        Assert.Equal("1.0.1", VersionFile(game));
        Assert.Equal("1.0.1", game.LocalVersion);
    }

    [Fact]
    public async Task StartUpdater_RefusesAGameAlreadyUpdating_AndPastTheLimit()
    {
        GameModel first = TestServer.NewGame(15, "StarVoyage", null, "1.0.1");
        GameModel second = TestServer.NewGame(16, "ForestCabin", null, "1.0.1");
        // MeanWhileUpdate is static, so it is restored in finally, and the first update is
        // cancelled there.
        int meanWhileUpdate = AppSetting.MeanWhileUpdate;
        try
        {
            Assert.Equal(0, await Start(first));
            Assert.Equal(2, await Start(first));
            AppSetting.MeanWhileUpdate = 1;
            // The second game is refused and never gets an updater, as checked after finally.
            Assert.Equal(1, await Start(second));
            // 达到上限时，已暂停的更新仍然可以继续
            Assert.True(await UiThread.Ins.Invoke(() => UpdateManager.PauseUpdater(first.Id)));
            Assert.Equal(0, await Start(first));
        }
        finally
        {
            AppSetting.MeanWhileUpdate = meanWhileUpdate;
            await UiThread.Ins.Invoke(() => UpdateManager.CancelUpdater(first.Id));
        }
        Assert.Null(await UiThread.Ins.Invoke(() => UpdateManager.GetUpdater(second.Id)));
    }

    [Fact]
    public async Task VersionFile_IsWrittenAndReadOffTheUiThread()
    {
        string dir = TestServer.NewGame(17, "StarVoyage", null, "1.0.1").GamePersistentDataDir;

        // 在没有同步上下文的专用线程上开始，await 之后在线程池的其它线程上继续
        await Task.Factory.StartNew(async () =>
        {
            Assert.True(await VersionHelper.WriteLocalVersionAsync("1.0.1", dir));
            Assert.Equal("1.0.1", await VersionHelper.ReadLocalVersionAsync(dir));
        }, TaskCreationOptions.LongRunning).Unwrap();
    }

    [Fact]
    public void VersionCanUpdate_ComparesVersionsWithFewerParts()
    {
        // Expects versions with fewer parts to be compared part by part: 1.1 against 1.0.5 is an
        // update, but 1 against 1.0.0 is not.
        Assert.True(VersionHelper.VersionCanUpdate("1.1", "1.0.5"));
        Assert.False(VersionHelper.VersionCanUpdate("1", "1.0.0"));
    }
}
