/*
 * Attached property that swaps an Image's Source for a grayscale copy and puts the colour image
 * back when it is switched off. Each change of IsGrayEnabled on an Image records the current
 * source in a private attached property. Turning it on replaces Source with an 8-bit gray
 * conversion of that recorded bitmap. Turning it off restores the recorded source. Targets that
 * are not an Image are ignored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Launcher.Controls
{
    public class GrayEffectImage
    {
        /// <summary>
        /// Defaults to false, so nothing changes until it is set to true. Only Image elements react
        /// to it.
        /// </summary>
        public static readonly DependencyProperty IsGrayEnabledProperty =
            DependencyProperty.RegisterAttached("IsGrayEnabled", typeof(bool), typeof(GrayEffectImage),
                new PropertyMetadata(false, OnIsGrayEnabledChanged));

        /// <summary>
        /// 原始图像源属性
        /// </summary>
        private static readonly DependencyProperty OriginalSourceProperty =
            DependencyProperty.RegisterAttached("OriginalSource", typeof(ImageSource), typeof(GrayEffectImage),
                new PropertyMetadata(null));

        /// <summary>
        /// 获取是否启用灰度效果
        /// </summary>
        public static bool GetIsGrayEnabled(DependencyObject obj) =>
            (bool)obj.GetValue(IsGrayEnabledProperty);

        /// <summary>
        /// 设置是否启用灰度效果
        /// </summary>
        public static void SetIsGrayEnabled(DependencyObject obj, bool value) =>
            obj.SetValue(IsGrayEnabledProperty, value);

        /// <summary>
        /// 获取原始图像源
        /// </summary>
        private static ImageSource GetOriginalSource(Image image) =>
            (ImageSource)image.GetValue(OriginalSourceProperty);

        /// <summary>
        /// 设置原始图像源
        /// </summary>
        private static void SetOriginalSource(Image image, ImageSource value) =>
            image.SetValue(OriginalSourceProperty, value);

        private static void OnIsGrayEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is Image image))
            {
                return;
            }

            // The first change captures the image before anything replaces it, so there is always
            // a source to restore.
            if (GetOriginalSource(image) == null)
            {
                SetOriginalSource(image, image.Source);
            }

            ImageSource sourceImage = GetOriginalSource(image);

            if ((bool)e.NewValue)
            {
                // If a different image was assigned since the capture, it becomes the new
                // original, so the newest picture is the one converted and later restored.
                if (image.Source != null && image.Source != sourceImage)
                {
                    SetOriginalSource(image, image.Source);
                    sourceImage = image.Source;
                }

                try
                {
                    // Sources that are not bitmaps, such as drawings, are left as they are.
                    if (sourceImage is BitmapSource bitmapSource)
                    {
                        // Gray8 has no alpha channel, so transparent areas lose their transparency
                        // in the gray copy.
                        FormatConvertedBitmap grayBitmap = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 0);

                        image.Source = grayBitmap;
                    }
                }
                catch(Exception)
                {
                    // If the conversion throws, the recorded colour source is shown instead.
                    image.Source = sourceImage;
                }
            }
            else
            {
                // This may set Source to null if the Image had no source when the property first
                // changed.
                image.Source = sourceImage;
            }
        }
    }
}
