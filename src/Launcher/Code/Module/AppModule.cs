/*
 * Drives application start-up and shutdown. Initialize runs in a fixed order: folders first, then
 * the language texts so later error dialogs can be localized, then the app configuration into
 * AppData, then templates. It finally hands a pooled cancellation source to StartupModule, and it
 * stops at the first step that fails. The cancellation source stays in a shared field until
 * ClearCts hands it back to the pool, and CloseApp clears it and every pooled source before
 * shutting WPF down on the UI thread.
 */
using System.IO;
using System.Windows;
using Launcher.Code.Manager;
using Launcher.Code.Utils;
using LitJson;
using WpfApplication = System.Windows.Application;

namespace Launcher.Code.Module;
/// <summary>
/// 主系统模块
/// </summary>
public static class AppModule
{
    /// <summary>
    /// Held by this module from Initialize until ClearCts; StartupModule receives it for its
    /// startup requests.
    /// </summary>
    private static CancellationTokenSource m_Cts;

    /// <summary>
    /// 此模块的初始化方法
    /// </summary>
    public static void Initialize()
    {
        AppPath.Initialize();
        if (!LanguageManager.Initialize())
        {
            // The failing loader has already shown its dialog and asked the app to close, so
            // nothing further runs.
            return;
        }
        if (!LoadAppConfiguration())
        {
            return;
        }
        StaticTemplate.Initialize();
        m_Cts = CancellationTokenSourcePool.TakeCts();
        StartupModule.Initialize(m_Cts);
    }

    /// <summary>
    /// 关闭应用
    /// </summary>
    public static void CloseApp()
    {
        ClearCts();
        CancellationTokenSourcePool.ClearAllCts();
        // Invoke runs the shutdown on the dispatcher thread, so CloseApp can be called from
        // background continuations.
        WpfApplication.Current.Dispatcher.Invoke(() =>
        {
            WpfApplication.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            WpfApplication.Current.Shutdown();
        });
    }

    /// <summary>
    /// 清理m_Cts
    /// </summary>
    public static void ClearCts()
    {
        if (m_Cts != null)
        {
            // Returned to the pool, then cancelled and disposed, and the field is cleared so that
            // a second call does nothing.
            CancellationTokenSourcePool.ReturnCts(m_Cts);
            m_Cts.Cancel();
            m_Cts.Dispose();
            m_Cts = null;
        }
    }

    /// <summary>
    /// 加载app的配置信息
    /// </summary>
    /// <returns></returns>
    private static bool LoadAppConfiguration()
    {
        string configPath = Path.Combine(AppPath.AppResourcesDir, "Data/appConfig.json");
        if (!File.Exists(configPath))
        {
            if (MessageBox.Show(LanguageManager.Get("appConfigNotExist"), LanguageManager.Get("sureAndExit"), MessageBoxButton.OK, MessageBoxImage.Error) == MessageBoxResult.OK)
            {
                CloseApp();
            }
            return false;
        }

        string json = File.ReadAllText(configPath);
        if (string.IsNullOrEmpty(json))
        {
            if (MessageBox.Show(LanguageManager.Get("appConfigLoadFailed"), LanguageManager.Get("sureAndExit"), MessageBoxButton.OK, MessageBoxImage.Error) == MessageBoxResult.OK)
            {
                CloseApp();
            }
            return false;
        }

        try
        {
            JsonData data = JsonMapper.ToObject(json);
            // LauncherName, LauncherId, Version and ApiUrl overwrite the built-in defaults; any
            // exception while reading them shows the parse-failure dialog.
            AppData.LauncherName = (string)data["LauncherName"];
            AppData.LauncherId = (string)data["LauncherId"];
            AppData.LocalVersion = (string)data["Version"];
            AppData.ApiUrl = (string)data["ApiUrl"];
            if(data.ContainsKey("Extra"))
            {
                // Extra is optional and is reset to null when absent; BackstageManager.Init reads
                // click ids from it only when all four are present.
                AppData.Extra = data["Extra"];
            }
            else
            {
                AppData.Extra = null;
            }
            return true;
        }
        catch (Exception)
        {
            if (MessageBox.Show(LanguageManager.Get("appConfigParseFailed"), LanguageManager.Get("sureAndExit"), MessageBoxButton.OK, MessageBoxImage.Error) == MessageBoxResult.OK)
            {
                CloseApp();
            }
        }

        return false;
    }
}//Class_end
