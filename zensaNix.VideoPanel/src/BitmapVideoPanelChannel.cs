using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using System.ComponentModel;

namespace zensaNix.VideoPanel
{
    #region Interfaces

    /// <summary>
    /// The array from LockBits is used only until the matching UnlockBits, which this class
    /// calls in a finally block.
    /// </summary>
    public interface IThreadSafeImage
    {
        byte[] LockBits();

        void UnlockBits();
    }

    #endregion

    public class BitmapVideoPanelChannel : VideoPanelChannelBase, IDisposable
    {
        #region Fields/Properties

        // internal

        WriteableBitmap bitmap;
        readonly object bitmapSyncObj = new object();

        byte[] imageData;

        // public

        int imageWidth;
        public int ImageWidth
        {
            get { return imageWidth; }
            set
            {
                if (value != imageWidth)
                {
                    imageWidth = value;
                    // A new size or format invalidates both the bitmap and any buffered frame. The
                    // next CreateImageElement rebuilds the bitmap with current settings.
                    lock (bitmapSyncObj)
                    {
                        bitmap = null;
                        imageData = null;
                    }
                    RaisePropertyChanged("ImageWidth");
                }
            }
        }

        int imageHeight;
        public int ImageHeight
        {
            get { return imageHeight; }
            set
            {
                if (value != imageHeight)
                {
                    imageHeight = value;
                    lock (bitmapSyncObj)
                    {
                        bitmap = null;
                        imageData = null;
                    }
                    RaisePropertyChanged("ImageHeight");
                }
            }
        }

        PixelFormat pixelFormat;
        public PixelFormat PixelFormat
        {
            get { return pixelFormat; }
            set
            {
                if (value != pixelFormat)
                {
                    pixelFormat = value;
                    lock (bitmapSyncObj)
                    {
                        bitmap = null;
                        imageData = null;
                    }
                    RaisePropertyChanged("PixelFormat");
                }
            }
        }

        protected override int Width { get { return ImageWidth; } }

        protected override int Height { get { return ImageHeight; } }

        #endregion

        #region Constructor

        public BitmapVideoPanelChannel()
        {
            // Set default values.
            PixelFormat = PixelFormats.Bgr32;
        }

        #endregion

        #region Image Methods

        /// <summary>
        /// Generates a WPF Image element for the channel. When data is rendered to the element, it is scaled uniformly to fit the available space.
        /// </summary>
        public override UIElement CreateImageElement()
        {
            // Create the bitmap if it doesn't already exist.
            lock (bitmapSyncObj)
            {
                if (bitmap == null)
                {
                    bitmap = new WriteableBitmap(ImageWidth, ImageHeight, 96, 96, PixelFormat, null);

                    // Write image data to the bitmap if it exists.
                    if (imageData != null)
                    {
                        WriteImageDataToBitmap();
                    }
                }
            }

            // Create the image element.
            Image image = new Image();
            // Uniform keeps the aspect ratio, and Both allows scaling up as well as down.
            image.Stretch = Stretch.Uniform;
            image.StretchDirection = StretchDirection.Both;
            image.Source = bitmap;

            return image;
        }

        /// <summary>
        /// Null images are ignored. Writes run asynchronously on the bitmap's dispatcher at Render
        /// priority.
        /// </summary>
        public void SetImage(IThreadSafeImage image)
        {
            if (image == null)
                return;

            // If the bitmap hasn't been created yet, store a local copy of the image data for later use.
            WriteableBitmap target;
            lock (bitmapSyncObj)
            {
                // With no bitmap there is no dispatcher to post to. The frame is copied because
                // the caller's bits are valid only until UnlockBits.
                if (bitmap == null)
                {
                    CopyImageData(image);
                    return;
                }
                target = bitmap;
            }

            // Get the UI thread of the bitmap and write the incoming image data to it.
            target.Dispatcher.BeginInvoke(
                new Action(() => { WriteImage(image); }),
                DispatcherPriority.Render);
        }

        /// <summary>
        /// Runs on the bitmap's dispatcher thread. It writes the caller's locked array directly
        /// without copying, so UnlockBits must follow the write.
        /// </summary>
        void WriteImage(IThreadSafeImage image)
        {
            // Take the locked input image data.
            imageData = image.LockBits();

            // Write image data to the bitmap, making sure to release the image ref when done.
            try
            {
                WriteImageDataToBitmap();
            }
            finally
            {
                image.UnlockBits();
            }
        }

        void WriteImageDataToBitmap()
        {
            WriteableBitmap target = bitmap;
            if (target == null)
            {
                imageData = null;
                return;
            }

            target.WritePixels(
                new Int32Rect(0, 0, target.PixelWidth, target.PixelHeight),
                imageData, (target.Format.BitsPerPixel / 8) * target.PixelWidth,
                0);

            // Dropping the buffer means a frame is written only once. In WriteImage this also
            // releases the caller's array before UnlockBits.
            imageData = null;
        }

        void CopyImageData(IThreadSafeImage image)
        {
            // Lock the bits in the image and make sure to release them when done.
            byte[] bits = image.LockBits();
            try
            {
                // (Re)create internal buffer if the existing local buffer doesn't exist or is too small.
                if (imageData == null || imageData.Length < bits.Length)
                {
                    imageData = new byte[bits.Length];
                }

                // Copy the bits in the image to the internal buffer.
                Buffer.BlockCopy(bits, 0, imageData, 0, bits.Length);
            }
            finally
            {
                image.UnlockBits();
            }
        }

        #endregion

        #region Screenshots

        public override bool CanMakeScreenshots
        {
            get { lock (bitmapSyncObj) return bitmap != null; }
        }

        /// <summary>
        /// A frozen copy of the shown frame, or null before an image element exists. Runs on the
        /// bitmap's thread.
        /// </summary>
        public override BitmapSource MakeScreenshot()
        {
            lock (bitmapSyncObj)
            {
                if (bitmap == null)
                    return null;
                WriteableBitmap screenshot = bitmap.Clone();
                screenshot.Freeze();
                return screenshot;
            }
        }

        #endregion

        /// <summary>
        /// Drops the bitmap and any buffered frame.
        /// </summary>
        public void Dispose()
        {
            lock (bitmapSyncObj)
            {
                bitmap = null;
                imageData = null;
            }
        }
    }
}
