/*
 * Window that shows an image tip, with a view model built from the given name, url and dir. A
 * static flag records that such a window is open from construction until its close button closes
 * it. The close button does nothing until CloseEnable has been set to true.
 */
using System.Windows;
using System.Windows.Controls;
using Launcher.Code.ViewModel;

namespace Launcher
{
    /// <summary>
    /// ImageTipsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ImageTipsWindow : Window
    {
        /// <summary>
        /// Shared by all instances. It is cleared only by the close button, not when the window
        /// closes any other way.
        /// </summary>
        public static bool Showed { get; private set; } = false;

        public bool CloseEnable { get; set; } = false;

        public ImageTipsWindow(string name, string url, string dir)
        {
            Showed = true;
            InitializeComponent();
            DataContext = new ImageTipsWindowModel(this, name, url, dir);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // CloseEnable is reset before closing, so the same instance cannot run this close path
            // twice.
            if (CloseEnable)
            {
                CloseEnable = false;
                Showed = false;
                Close();
            }
        }
    }
}
