/*
 * Turns each composed frame of the base class into a WPF preview image. The base's frame
 * notification is re-posted to the dispatcher of the thread that built the object. There the base
 * event is raised, and then every second frame, or every fourth above 30 fps, is written into a
 * WriteableBitmap. Images wider than 1280 pixels are shown at half size by taking every second
 * pixel of every second row; narrower ones are copied whole.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using DirectShowLib;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace cymeRo
{
    sealed class CombinedLiveVideoSource : CombinedLiveVideo2
    {
        public WriteableBitmap Bitmap { get; private set; }

        private Dispatcher dispatcher;
        private Delegate newFrameDelegate;
        private Delegate previewDelegate;

        private byte[] downsampledData;
        private int bytesPerPixel;
        private int fps;

        /// <summary>
        /// Must be constructed on the UI thread that should receive frames, because the dispatcher
        /// and both bitmaps belong to that thread. Bgr24 gives (24+7)/8 = 3 bytes per pixel.
        /// </summary>
        public CombinedLiveVideoSource(List<DsDevice> devices, int width, int height, int fps)
            : base(devices, width, height, fps)
        {
            this.fps = fps;
            this.dispatcher = Dispatcher.CurrentDispatcher;
            this.newFrameDelegate = new NoArgsDelegate(this.OnNewFrame);
            this.previewDelegate = new NoArgsDelegate(this.Preview);
            this.bytesPerPixel = (this.pixelFormat.BitsPerPixel + 7) / 8;

            if (this.Width > 0 && this.Height > 0)
            {
                this.lowQualityBitmap = new WriteableBitmap(
                    this.Width / this.downScale,
                    this.Height / this.downScale,
                    96, 96, this.pixelFormat, null);
                this.lowQualityRect = new Int32Rect(0, 0, this.lowQualityBitmap.PixelWidth, this.lowQualityBitmap.PixelHeight);
                this.downsampledData = new byte[this.lowQualityRect.Width * this.lowQualityRect.Height * this.bytesPerPixel];

                this.highQualityBitmap = new WriteableBitmap(
                    this.Width,
                    this.Height,
                    96, 96, this.pixelFormat, null);
                this.highQualityRect = new Int32Rect(0, 0, this.Width, this.Height);

                // Example: a 2560x720 image is previewed as a 1280x360 bitmap.
                if (this.Width > 1280)
                {
                    this.Bitmap = this.lowQualityBitmap;
                }
                else
                {
                    this.Bitmap = this.highQualityBitmap;
                }

            }
        }
        private int downScale = 2;

        private WriteableBitmap highQualityBitmap;
        private Int32Rect highQualityRect;
        private WriteableBitmap lowQualityBitmap;
        private Int32Rect lowQualityRect;
        private PixelFormat pixelFormat = PixelFormats.Bgr24;
        private long incomingFrameIndex;

        private delegate void NoArgsDelegate();

        /// <summary>
        /// Called from the capture side. BeginInvoke only queues the work at Send priority, so the
        /// capture callback does not wait for the UI thread.
        /// </summary>
        protected override void OnCurrentTimeInvalidated()
        {
            this.dispatcher.BeginInvoke(DispatcherPriority.Send, this.newFrameDelegate);
        }

        private void OnNewFrame()
        {
            base.OnCurrentTimeInvalidated();
            this.Preview();
        }


        /// <summary>
        /// The counter is incremented before the test, so the first frame drawn is number 2, or 4.
        /// Example: at 60 fps every fourth frame is drawn, giving 15 previews per second; at 30 fps
        /// every second frame also gives 15.
        /// </summary>
        private void Preview()
        {
            this.incomingFrameIndex++;
            int modolo = 2;
            if (this.fps > 30)
            {
                modolo = 4;
            }
            if (this.incomingFrameIndex % modolo == 0)
            {
                if (this.Bitmap == this.lowQualityBitmap)
                {
                    this.LowQualityPreview();
                }
                else if (this.Bitmap == this.highQualityBitmap)
                {
                    this.HightQualityPreview();
                }
            }
        }

        /// <summary>
        /// Nearest-neighbour half-size copy: low-res pixel (x, y) takes the three bytes of full-res
        /// pixel (2x, 2y), reading Data as rows of Width*3 bytes. Example: with Width 2560, low-res
        /// pixel (10, 5) reads full-res pixel index 2560*10 + 20.
        /// </summary>
        private void LowQualityPreview()
        {
            for (int sourceY = 0; sourceY < this.lowQualityRect.Height; sourceY++)
            {
                int highQualityY = sourceY * this.downScale;
                for (int sourceX = 0; sourceX < this.lowQualityRect.Width; sourceX++)
                {
                    int highQualityX = sourceX * this.downScale;

                    // Find the index of the data
                    int lowQualityIndex = this.lowQualityRect.Width * sourceY + sourceX;
                    int highQualityIndex = this.highQualityRect.Width * highQualityY + highQualityX;

                    // Find the byte offsets (scaled by bytes per pixel)
                    int lowQualityOffset = lowQualityIndex * bytesPerPixel;
                    int highQualityOffset = highQualityIndex * bytesPerPixel;

                    downsampledData[lowQualityOffset] = Data[highQualityOffset];
                    downsampledData[lowQualityOffset + 1] = Data[highQualityOffset + 1];
                    downsampledData[lowQualityOffset + 2] = Data[highQualityOffset + 2];
                }
            }

            int stride = this.lowQualityRect.Width * bytesPerPixel;

            this.lowQualityBitmap.WritePixels(this.lowQualityRect, this.downsampledData, stride, 0);
        }

        /// <summary>
        /// Writes the whole Data buffer in one call with a stride of Width*3 bytes, so Data must
        /// hold at least Width*Height*3 bytes.
        /// </summary>
        private void HightQualityPreview()
        {
            int length = this.highQualityRect.Width * this.bytesPerPixel;
            this.highQualityBitmap.WritePixels(this.highQualityRect, this.Data, length, 0);
        }
    }

}
