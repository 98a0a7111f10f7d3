/*
 * Downloads images to disk through HttpDownloader and loads image files into frozen WPF bitmaps,
 * falling back to a default path when the requested file is missing.
 */
using System.Windows.Media.Imaging;

namespace Launcher.Code.Utils
{
    public static class ImageUtil
    {
        public static async Task DownloadImageAsync(string url, string savePath, CancellationTokenSource cts)
        {
            // An empty MD5 makes the downloader check size only. The DownloadResult is discarded,
            // so a failure shows only as a missing file.
            using (var _downloader = new HttpDownloader(url, savePath, string.Empty))
            {
                await _downloader.DownloadAsync(cts);
            }
        }

        /// <summary>
        /// 直接一次性加载整个图片文件到内存中，实际上是即时加载。
        /// 当内存不足时，直接加载会导致内存溢出错误。
        /// 而设置了延时加载后，需要时再进行加载(,例如显示、裁剪或进行编码等)直接读取。
        /// 另外，对于流(stream)对象，其需要手动关闭，但是如果设置为OnLoad的话，那么在BitmapImage对象加载图的时候会将流内容读入内存，这样即可关闭原来的stream。
        /// 也就是说使用OnLoad就可以下载完成后直接关闭流了。
        /// </summary>
        /// <param name="path">图片路径</param>
        public static BitmapImage? LoadImage(string path, string defaultPath)
        {
            // The fallback path is used without its own existence check.
            if (!File.Exists(path))
            {
                if (string.IsNullOrEmpty(defaultPath))
                    return null;
                else
                    path = defaultPath;
            }
            BitmapImage _bitmap = new BitmapImage();
            _bitmap.BeginInit();
            _bitmap.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
            _bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // IgnoreImageCache bypasses WPF's cache keyed by URI, so a file replaced on disk is
            // read afresh.
            _bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            _bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            _bitmap.Freeze();
            return _bitmap;
        }
    }
}
