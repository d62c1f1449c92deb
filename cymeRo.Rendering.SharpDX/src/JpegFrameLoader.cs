using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpDX.Toolkit.Graphics;
using cytaRia;
using cymeRo.Base.VideoSource;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace cymeRo.Rendering.SharpDX
{
    /// <summary>
    /// Loads the MJPG frame data from the buffer to the buffer that can be accessed from 
    /// the GPU for rendering.
    /// </summary>
    internal class JpegFrameLoader : IDisposable, IFrameLoader
    {
        private readonly int width;
        private readonly int height;
        private readonly PixelFormat decompressedFormat;
        private readonly byte[] decompressedBuffer;
        private readonly SimpleFrameLoader simpleLoader;


        /// <summary>
        /// Initializes a new instance of the <see cref="JpegFrameLoader"/> class.
        /// </summary>
        /// <param name="device">The graphics device that will be the target of the render operation.</param>
        /// <param name="resolution">The resolution of the frames.</param>
        /// <param name="decompressedFormat">
        /// The format that will be passed to the <see cref="BitmapSource"/> operations.
        /// </param>
        public JpegFrameLoader(GraphicsDevice device, VideoResolution resolution, PixelFormat decompressedFormat)
        {
            this.width = resolution.Width;
            this.height = resolution.Height;

            this.decompressedFormat = decompressedFormat;
            // For example, Bgr24 at 640x480 gives 921600 bytes.
            int decompressedSize = resolution.TotalPixels * decompressedFormat.BitsPerPixel / 8;
            decompressedBuffer = new byte[decompressedSize];

            this.simpleLoader = new SimpleFrameLoader(device, decompressedSize);
        }


        /// <inheritdoc />
        public Buffer LoadFrame(byte[] frameData, int offset, int length)
        {
            using (var stream = new MemoryStream(frameData, offset, length))
            {
                BitmapDecoder decoder = new JpegBitmapDecoder(
                    stream, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.None);
                // Only the first frame of the JPEG is used.
                BitmapSource converted = decoder.Frames[0];

                // A frame of any other size is rejected, because the reused buffer and the GPU
                // buffer are sized from the configured resolution.
                CheckFrameDimensions(converted);

                // A conversion step runs only when the decoder's own format differs, which avoids
                // an extra copy on matching frames.
                if (converted.Format != decompressedFormat)
                {
                    converted = new FormatConvertedBitmap(converted, decompressedFormat, null, 0);
                }

                // The stride assumes rows with no padding, which matches the buffer size set in
                // the constructor.
                converted.CopyPixels(decompressedBuffer, converted.PixelWidth * converted.Format.BitsPerPixel / 8, 0);
            }

            return simpleLoader.LoadFrame(decompressedBuffer, 0, decompressedBuffer.Length);
        }

        private void CheckFrameDimensions(BitmapSource frame)
        {
            if (frame.PixelWidth != width || frame.PixelHeight != height)
            {
                throw new ArgumentOutOfRangeException("frameData",
                    "Invalid dimensions of JPEG frame.");
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            DisposableHelper.SafeDispose(simpleLoader);
        }
    }
}
