/*
 * Exposes a fixed-size video panel channel whose picture is a WPF D3DImage, created lazily the
 * first time an image element is requested. CreateImageElement wraps that single D3DImage in a
 * uniformly stretched Image control. The Image setter announces each change so bound views and
 * screenshot availability update, and MakeScreenshot copies the current D3DImage content into a
 * bitmap of ImageWidth by ImageHeight pixels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using zalmeRa;
using cytaRia;
using zensaNix.VideoPanel;

namespace cymeRo.Rendering.SharpDX
{
    internal class D3DImageVideoPanelChannel : VideoPanelChannelBase, ID3DImageContainer
    {
        private D3DImage image;

        public D3DImageVideoPanelChannel(int imageWidth, int imageHeight)
        {
            ImageWidth = imageWidth;
            ImageHeight = imageHeight;
        }

        public int ImageWidth { get; }

        public int ImageHeight { get; }

        protected override int Width => ImageWidth;

        protected override int Height => ImageHeight;

        public override bool CanMakeScreenshots => Image != null;

        public override UIElement CreateImageElement()
        {
            // Repeated calls reuse one D3DImage, so every returned element shows the same surface.
            if (Image == null)
                Image = new D3DImage();
            return new System.Windows.Controls.Image() { Source = Image, Stretch = Stretch.Uniform };
        }

        public D3DImage Image
        {
            get { return image; }
            private set
            {
                if (value != image)
                {
                    image = value;
                    DelegateHelper.RaiseEvent(this, ImageChanged);
                    RaisePropertyChanged("Image");
                    // CanMakeScreenshots is derived from Image, so its change is announced as
                    // well.
                    RaisePropertyChanged("CanMakeScreenshots");
                }
            }
        }

        public event EventHandler ImageChanged;

        public override BitmapSource MakeScreenshot()
        {
            if (Image == null)
                return null;
            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
                drawingContext.DrawImage(Image, new Rect(0, 0, ImageWidth, ImageHeight));
            // At 96 DPI one device-independent unit equals one pixel, so the bitmap matches the
            // drawn rectangle exactly.
            var result = new RenderTargetBitmap(ImageWidth, ImageHeight, 96, 96, PixelFormats.Default);
            result.Render(drawingVisual);
            return result;
        }
    }
}
