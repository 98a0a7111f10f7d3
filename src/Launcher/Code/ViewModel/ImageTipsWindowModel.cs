/*
 * View model for a window that shows one image. The constructor sets the window title and starts
 * loading, and ShowImage fetches the image only if it is not already cached, then displays it or
 * reports failure.
 */
namespace Launcher.Code.ViewModel
{
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using System.Windows.Media;
    using Code.Manager;
    using Code.Utils;
    using Launcher.Controls;
    using Module;

    public class ImageTipsWindowModel : INotifyPropertyChanged
    {
        private ImageTipsWindow m_Window;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ImageTipsWindowModel(ImageTipsWindow window, string name, string url, string dir)
        {
            m_Window = window;
            m_Window.TitleTextBlock.Text = name;
            // ShowImage is async void, so the constructor returns before the image is loaded.
            this.ShowImage(url, dir);
        }

        private async void ShowImage(string url, string dir)
        {
            string fileName = Path.GetFileName(url);
            // The cache file is named after the last segment of the URL, so two URLs ending in the
            // same file name share one cached file in dir.
            string filePath = Path.Combine(dir, fileName);

            if (!File.Exists(filePath))
            {
                CancellationTokenSource cts = CancellationTokenSourcePool.TakeCts();
                await ImageUtil.DownloadImageAsync(url, filePath, cts);
                CancellationTokenSourcePool.ReturnCts(cts);
            }

            ImageSource image = ImageUtil.LoadImage(filePath, null);
            if (image == null)
            {
                System.Windows.MessageBox.Show(LanguageManager.Get("getImageFailed"), LanguageManager.Get("retryOrExit"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Question);
            }
            else
            {
                m_Window.ShowImage.Source = image;
            }

            // Closing is enabled whether or not the image loaded.
            m_Window.CloseEnable = true;
        }
    }
}
