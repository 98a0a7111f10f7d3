/*
 * Code-behind for the startup window. Its view model is built with a reference to the window. The
 * window can be dragged by its title bar and minimized. Closing asks for confirmation and then
 * shuts down the whole application through AppModule.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Launcher.Code.Module;

namespace Launcher
{
    /// <summary>
    /// StartupWindow.xaml 的交互逻辑
    /// </summary>
    public partial class StartupWindow : Window
    {
        public StartupWindow()
        {
            InitializeComponent();
            DataContext = new Code.ViewModel.StartupWindowModel(this);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Close();
        }

        private void TitleBarBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Presses that start on a Button are left to that button instead of starting
                // DragMove.
                if (e.OriginalSource is not System.Windows.Controls.Button)
                {
                    DragMove();
                }
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same localized confirmation as the main window, but calls
            // AppModule.CloseApp directly, with no action hook beforehand.
            if (MessageBox.Show(
                    Code.Manager.LanguageManager.Get("sureToExit"),
                    Code.Manager.LanguageManager.Get("sureAndExit"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                AppModule.CloseApp();
            }
        }
    }
}
