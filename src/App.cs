/*
 * Runs AppModule.Initialize from the WPF application's Startup event handler.
 */
using System.Windows;
using Launcher.Code.Module;

namespace Launcher
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppModule.Initialize();
        }
    }
}
