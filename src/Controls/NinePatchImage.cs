/*
 * Draws a bitmap as a nine-slice image, so it can fill any size without distorting its frame.
 * BorderThickness, in source pixels, cuts the bitmap into four corners, four edges and a centre.
 * Corners are drawn at their own size. Top and bottom edges stretch horizontally, left and right
 * edges stretch vertically, and the centre stretches both ways. Drawing happens in OnRender
 * through DrawNinePatch. Changes to Source or to DPI invalidate the visual so it is redrawn.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Launcher.Controls
{
    public class NinePatchImage : Control
    {
        public static readonly DependencyProperty SourceProperty;
        public static readonly DependencyProperty BorderThicknessProperty;

        public ImageSource Source
        {
            get => (ImageSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public Thickness BorderThickness
        {
            get => (Thickness)GetValue(BorderThicknessProperty);
            set => SetValue(BorderThicknessProperty, value);
        }

        static NinePatchImage()
        {
            SourceProperty = DependencyProperty.Register(
                nameof(Source),
                typeof(ImageSource),
                typeof(NinePatchImage),
                new PropertyMetadata(null, OnSourceChanged));

            BorderThicknessProperty = DependencyProperty.Register(
                nameof(BorderThickness),
                typeof(Thickness),
                typeof(NinePatchImage),
                new PropertyMetadata(new Thickness(10)));

            // Points the default style key at this type, so a theme style keyed by NinePatchImage
            // applies to it.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(NinePatchImage),
                new FrameworkPropertyMetadata(typeof(NinePatchImage)));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (Source == null)
            {
                return;
            }

            // Nothing is drawn when the control has no area yet, for example before the first
            // layout pass.
            Size renderSize = new Size(
                Math.Max(0, ActualWidth),
                Math.Max(0, ActualHeight));

            if (renderSize.Width <= 0 || renderSize.Height <= 0)
            {
                return;
            }

            DrawNinePatch(drawingContext, renderSize);
        }

        private void DrawNinePatch(DrawingContext dc, Size renderSize)
        {
            BitmapSource source = (BitmapSource)Source;

            // Crops one slice out of the bitmap and draws it stretched into destRect. Slices whose
            // source or destination width or height is zero or negative are skipped. Crop
            // coordinates are truncated to whole pixels, with width and height kept at least 1.
            // Any exception from cropping or drawing is swallowed, so a bad slice is simply
            // missing.
            void DrawPart(Rect sourceRect, Rect destRect)
            {
                if (sourceRect.Width <= 0 || sourceRect.Height <= 0)
                {
                    return;
                }

                if (destRect.Width <= 0 || destRect.Height <= 0)
                {
                    return;
                }

                try
                {
                    CroppedBitmap croppedBitmap = new CroppedBitmap(
                        source,
                        new Int32Rect(
                            (int)sourceRect.X,
                            (int)sourceRect.Y,
                            Math.Max(1, (int)sourceRect.Width),
                            Math.Max(1, (int)sourceRect.Height)));

                    DrawingVisual drawingVisual = new DrawingVisual();
                    using (DrawingContext context = drawingVisual.RenderOpen())
                    {
                        context.DrawImage(croppedBitmap, destRect);
                    }

                    dc.DrawDrawing(drawingVisual.Drawing);
                }
                catch (Exception)
                {
                }
            }

            // The local function captures the variable, not its value, so each slice is cropped
            // from this premultiplied BGRA conversion.
            if (source.Format != PixelFormats.Bgra32 && source.Format != PixelFormats.Pbgra32)
            {
                source = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            }

            double leftBorder = BorderThickness.Left;
            double topBorder = BorderThickness.Top;
            double rightBorder = BorderThickness.Right;
            double bottomBorder = BorderThickness.Bottom;

            double imageWidth = source.PixelWidth;
            double imageHeight = source.PixelHeight;
            double renderWidth = renderSize.Width;
            double renderHeight = renderSize.Height;

            if (imageWidth <= 0 || imageHeight <= 0)
            {
                return;
            }

            if (renderWidth <= 0 || renderHeight <= 0)
            {
                return;
            }

            // Each border is clamped between 0 and half the image size. For a 40x30 image with
            // borders of 25, left and right become 20 and top and bottom become 15. The centre
            // then has width 40-20-20 = 0 and is skipped.
            leftBorder = Math.Max(0, Math.Min(leftBorder, imageWidth / 2));
            topBorder = Math.Max(0, Math.Min(topBorder, imageHeight / 2));
            rightBorder = Math.Max(0, Math.Min(rightBorder, imageWidth / 2));
            bottomBorder = Math.Max(0, Math.Min(bottomBorder, imageHeight / 2));

            // Corners are copied unscaled. Destination rectangles are not clamped to the control
            // size, so in a control narrower than left+right border the corners overlap and the
            // middle column is skipped.
            DrawPart(new Rect(0, 0, leftBorder, topBorder), new Rect(0, 0, leftBorder, topBorder));
            DrawPart(new Rect(imageWidth - rightBorder, 0, rightBorder, topBorder), new Rect(renderWidth - rightBorder, 0, rightBorder, topBorder));
            DrawPart(new Rect(0, imageHeight - bottomBorder, leftBorder, bottomBorder), new Rect(0, renderHeight - bottomBorder, leftBorder, bottomBorder));
            DrawPart(new Rect(imageWidth - rightBorder, imageHeight - bottomBorder, rightBorder, bottomBorder), new Rect(renderWidth - rightBorder, renderHeight - bottomBorder, rightBorder, bottomBorder));

            // Top and bottom edges keep their height and stretch to the control width minus both
            // side borders. Left and right edges keep their width and stretch vertically.
            DrawPart(new Rect(leftBorder, 0, imageWidth - leftBorder - rightBorder, topBorder), new Rect(leftBorder, 0, renderWidth - leftBorder - rightBorder, topBorder));
            DrawPart(new Rect(leftBorder, imageHeight - bottomBorder, imageWidth - leftBorder - rightBorder, bottomBorder), new Rect(leftBorder, renderHeight - bottomBorder, renderWidth - leftBorder - rightBorder, bottomBorder));
            DrawPart(new Rect(0, topBorder, leftBorder, imageHeight - topBorder - bottomBorder), new Rect(0, topBorder, leftBorder, renderHeight - topBorder - bottomBorder));
            DrawPart(new Rect(imageWidth - rightBorder, topBorder, rightBorder, imageHeight - topBorder - bottomBorder), new Rect(renderWidth - rightBorder, topBorder, rightBorder, renderHeight - topBorder - bottomBorder));

            // For a 100x60 image with borders of 10 drawn at 300x200, the 80x40 centre is
            // stretched to 280x180.
            DrawPart(new Rect(leftBorder, topBorder, imageWidth - leftBorder - rightBorder, imageHeight - topBorder - bottomBorder), new Rect(leftBorder, topBorder, renderWidth - leftBorder - rightBorder, renderHeight - topBorder - bottomBorder));
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // Redraws after a DPI change so the slices are re-rendered at the new scale.
            InvalidateVisual();
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NinePatchImage element = (NinePatchImage)d;
            // A new Source only invalidates rendering, not layout.
            element.InvalidateVisual();
        }
    }
}
