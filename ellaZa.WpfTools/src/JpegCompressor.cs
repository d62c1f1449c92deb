/*
 * Encodes raw pixels to JPEG through WPF's WriteableBitmap and JpegBitmapEncoder. Every bitmap
 * operation runs on one dispatcher thread, taken from a shared pool when the instance is created,
 * so several compressors can share a thread. One WriteableBitmap is kept and rebuilt only when the
 * size or format changes. Callers either call GetBufferForCompression, write pixels through the
 * returned pointer and then call CompressBuffer, or pass a managed array to Compress. The encoded
 * bytes go into the caller's outBuffer, and the method returns their count.
 */
namespace ellaZa.WpfTools
{
    using System;
    using System.IO;

    using ellaZa;
    using ellaZa.Codecs.ImageLike.Color;

    using System.Windows.Media.Imaging;

    public class JpegCompressor : IJpegCompressor
    {
        /// <summary>
        /// Static, so all compressors draw from the same processor-sized pool.
        /// </summary>
        private static readonly DispatcherThreadPool pool = new DispatcherThreadPool();
        private const int DEFAULT_DPI = 96;
        private readonly DispatcherThread dispatcherThread = pool.Get();
        private WriteableBitmap bitmap;

        /// <summary>
        /// Locks a bitmap matching info, reused when it still fits, and returns its back buffer for
        /// the caller to fill. The lock is held until CompressBuffer.
        /// </summary>
        public IntPtr GetBufferForCompression(BitmapInfo info)
        {
            var res = IntPtr.Zero;
            Action action = () =>
            {
                RecreateBitmap(info);
                bitmap.Lock();
                res = bitmap.BackBuffer;
            };
            dispatcherThread.Invoke(action);
            return res;
        }

        public int CompressBuffer(int quality, byte[] outBuffer)
        {
            var res = 0;
            Action action = () =>
            {
                // Marking the whole area dirty and unlocking before encoding puts the pixels
                // written through the back buffer into the frame the encoder reads. This needs a
                // prior GetBufferForCompression, since bitmap is null until then.
                bitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
                bitmap.Unlock();
                // A MemoryStream over a fixed array cannot grow, so a JPEG larger than outBuffer
                // throws NotSupportedException; Position after Save is the encoded length.
                using (var stream = new MemoryStream(outBuffer))
                {
                    var encoder = CreateEncoder(quality);
                    encoder.Save(stream);
                    stream.Flush();
                    res = (int)stream.Position;
                }
            };
            dispatcherThread.Invoke(action);
            return res;
        }

        public int Compress(byte[] image, int length, BitmapInfo info, int quality, byte[] outBuffer)
        {
            int res = 0;
            Action action = () =>
            {
                RecreateBitmap(info);
                var sourceRect = new System.Windows.Int32Rect(0, 0, info.Width, info.Height);
                bitmap.WritePixels(sourceRect, image, info.Stride, 0);
                using (var stream = new MemoryStream(outBuffer))
                {
                    var encoder = CreateEncoder(quality);
                    encoder.Save(stream);
                    stream.Flush();
                    res = (int)stream.Position;
                }
            };
            dispatcherThread.Invoke(action);
            return res;
        }

        private void RecreateBitmap(BitmapInfo info)
        {
            var pixelFormat = info.Format.ToPixelFormat();
            // For example, a run of 640×480 BGR24 frames reuses one bitmap, while a 1280×720 frame
            // or a switch to Gray8 allocates a new one.
            if (bitmap == null ||
                bitmap.PixelWidth != info.Width ||
                bitmap.PixelHeight != info.Height ||
                bitmap.Format != pixelFormat)
            {
                bitmap = new WriteableBitmap(info.Width, info.Height, DEFAULT_DPI, DEFAULT_DPI, pixelFormat, null);
            }
        }

        private JpegBitmapEncoder CreateEncoder(int quality)
        {
            var encoder = new JpegBitmapEncoder()
            {
                FlipHorizontal = false,
                FlipVertical = false,
                QualityLevel = quality,
                Rotation = Rotation.Rotate0,
            };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            return encoder;
        }
    }
}
