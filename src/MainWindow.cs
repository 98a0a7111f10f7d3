/*
 * Code-behind for the main launcher window. It turns button clicks into calls on Action properties
 * that other code assigns after construction, and handles window chrome itself: dragging by the
 * title bar, minimizing, and closing after a confirmation. Its DataContext is a MainWindowModel
 * that receives the window, so the model can reach these properties.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Launcher.Code.ViewModel;
using Launcher.Code.Utils;
using Launcher.Code.Manager;
using Launcher.Code.Module;

namespace Launcher
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {

        #region ========== Actions ==========

        /// <summary>
        /// Each action is null until assigned. Clicks are invoked with ?., so a click on an
        /// unassigned action is ignored.
        /// </summary>
        public Action SetAction { get; set; }
        public Action CloseAction { get; set; }
        public Action PauseAction { get; set; }
        public Action StartGameAction { get; set; }
        /// <summary>
        /// Receives the index of the navigation button pressed, 0 to 8, from the nine
        /// NavgationNButton handlers below.
        /// </summary>
        public Action<int> NavgationAction { get; set; }

        #endregion Actions

        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainWindowModel(this);
        }

        private void TitleBarBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // A press that starts on a Button does not start a drag, so the title-bar buttons
                // still receive their clicks. DragMove must only be called while the left button
                // is down, which the outer check ensures.
                if (e.OriginalSource is not System.Windows.Controls.Button)
                {
                    DragMove();
                }
            }
        }

        private void SetButton_Click(object sender, RoutedEventArgs e)
        {
            SetAction?.Invoke();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation text and caption are looked up by key from LanguageManager. Only on
            // Yes does CloseAction run, and it runs before AppModule.CloseApp so listeners act
            // before the application shuts down.
            if (MessageBox.Show(LanguageManager.Get("sureToExit"), LanguageManager.Get("sureAndExit"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                CloseAction?.Invoke();
                AppModule.CloseApp();
            }
        }

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            PauseAction?.Invoke();
        }

        private void StartGameButton_Click(object sender, RoutedEventArgs e)
        {
            StartGameAction?.Invoke();
        }

        /// <summary>
        /// Each navigation button passes its own fixed index, matching the number in its name.
        /// </summary>
        private void Navgation0Button_Click(object sender, RoutedEventArgs e)
        {
            NavgationAction?.Invoke(0);
        }

        private void Navgation1Button_Click(object sender, RoutedEventArgs e)
        {
            NavgationAction?.Invoke(1);
        }

        private void Navgation2Button_Click(object sender, RoutedEventArgs e)
        {
            NavgationAction?.Invoke(2);
        }

        private void Navgation3Button_Click(object sender, RoutedEventArgs e)
        {
            NavgationAction?.Invoke(3);
        }

        private void Navgation4Button_Click(object sender, RoutedEventArgs e)
        {
            NavgationAction?.Invoke(4);
        }

        private void Navgation5Button_Click(object sender, RoutedEventArgs e)
        {
            NavgationAction?.Invoke(5);
        }

        private void Navgation6Button_Click(object sender, RoutedEventArgs e)
        {
            NavgationAction?.Invoke(6);
        }

        private void Navgation7Button_Click(object sender, RoutedEventArgs e)
        {
            NavgationAction?.Invoke(7);
        }

        private void Navgation8Button_Click(object sender, RoutedEventArgs e)
        {
            NavgationAction?.Invoke(8);
        }
    }
}
