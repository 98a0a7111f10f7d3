/*
 * Runs the startup sequence behind the startup window: backend init, a launcher version check,
 * then loading the game list, and only then the main module. Each backend step shows a
 * retry-or-exit dialog on failure and calls itself again on retry, and all steps share the
 * cancellation source handed over by AppModule. A launcher version mismatch ends the app, after
 * opening the download link if the user agrees and the link is usable.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows;
using Launcher.Code.Manager;
using Launcher.Code.Utils;
using Launcher.Code.ViewModel;

namespace Launcher.Code.Module;
/// <summary>
/// 启动器的初始化模块
/// </summary>
public static class StartupModule
{

    /// <summary>
    /// 此模块的初始化方法
    /// </summary>
    public static void Initialize(CancellationTokenSource cts)
    {
        StartupWindow window = new StartupWindow();
        window.Show();
        StartupWindowModel.Ins.Text_WindowTitle = AppData.LauncherName;
        StartupWindowModel.Ins.Text_Tips = LanguageManager.Get("initLauncher");
        // Not awaited, so Initialize returns as soon as the first request is pending and the rest
        // continues asynchronously.
        BackstageInit(cts);
    }

    /// <summary>
    /// 在后台线程初始化
    /// </summary>
    /// <param name="cts"></param>
    /// <returns></returns>
    private static async Task BackstageInit(CancellationTokenSource cts)
    {
        string errorMsg = await BackstageManager.Init(cts);
        if (!string.IsNullOrEmpty(errorMsg))
        {
            if (MessageBox.Show(LanguageManager.Get("initLauncherFailed") + "\n" + errorMsg, LanguageManager.Get("retryOrExit"), MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK)
            {
                // Retry is a recursive call with the same cancellation source, with no limit on
                // the number of attempts.
                await BackstageInit(cts);
            }
            else
            {
                AppModule.CloseApp();
            }
            return;
        }

        // Plain string comparison: any difference, including 1.1 against 1.1.0, or an empty
        // version on either side, counts as an update.
        if (!VersionHelper.SameVersion(AppData.LocalVersion, AppData.NewestVersion))//检测启动器版本更新
        {
            if (MessageBox.Show(LanguageManager.Get("launcherUpdate"), LanguageManager.Get("retryOrExit"), MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                // The link is opened only when it is an absolute http or https URL; otherwise
                // nothing opens, and the app closes either way.
                if (Uri.TryCreate(AppData.DownloadUrl, UriKind.Absolute, out Uri downloadUri) && (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"\"{downloadUri.AbsoluteUri}\"",
                        UseShellExecute = true
                    });
                }
                AppModule.CloseApp();
            }
            else
            {
                AppModule.CloseApp();
            }
            return;
        }

        //进入下一个初始化阶段
        StartupWindowModel.Ins.Text_Tips = LanguageManager.Get("getGames");
        await BackstageGetGames(cts);
    }

    /// <summary>
    /// 在后端加载游戏列表
    /// </summary>
    /// <param name="cts"></param>
    /// <returns></returns>
    private static async Task BackstageGetGames(CancellationTokenSource cts)
    {
        string errorMsg = await BackstageManager.GetGames(cts);
        if (!string.IsNullOrEmpty(errorMsg))
        {
            if (MessageBox.Show(LanguageManager.Get("getGamesFailed") + "\n" + errorMsg, LanguageManager.Get("retryOrExit"), MessageBoxButton.OKCancel, MessageBoxImage.Error) == MessageBoxResult.OK)
            {
                await BackstageGetGames(cts);
            }
            else
            {
                AppModule.CloseApp();
            }
            return;
        }
        // The startup cancellation source goes back to the pool before the main window opens,
        // since the startup requests are done.
        AppModule.ClearCts();

        //进入下一个模块
        MainModule.Initialize();
    }
}//Class_end
