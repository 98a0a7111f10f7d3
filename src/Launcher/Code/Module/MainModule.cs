/*
 * Opens the main window, titles it with the launcher name and then closes the startup window if
 * one exists, so a window stays open during the switch.
 */
using Launcher.Code.Manager;
using Launcher.Code.ViewModel;

namespace Launcher.Code.Module;
public static class MainModule
{
    public static void Initialize()
    {
        MainWindow mainWindow = new MainWindow();
        mainWindow.Show();

        MainWindowModel.Ins.Text_WindowTitle = AppData.LauncherName;
        StartupWindowModel.Ins?.CloseWindow();
    }
}//Class_end
