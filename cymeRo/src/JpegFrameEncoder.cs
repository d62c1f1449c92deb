/*
 * Encodes raw frames to JPEG bytes in a caller-supplied array through one reusable
 * WriteableBitmap. EncodeFrame copies a pixel array into the bitmap and encodes it in one call.
 * GetBufferSize and ReadChunk split that into locking the back buffer for the caller to fill, then
 * unlocking and encoding it. Each public method runs its private counterpart on the acquired queue
 * when there is one, or directly otherwise, and returns the number of bytes written.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using cytaRia.Imaging;
using zensaNix;

/// <summary>
/// WriteableBitmap is a WPF DispatcherObject bound to the thread that created it. With a queue, all
/// bitmap work goes through that one pooled DispatcherThread.
/// </summary>
internal sealed class JpegFrameEncoder : IFrameEncoder
{
    /// <summary>
    /// Shared by all instances; each queued encoder takes one DispatcherThread from it at
    /// construction.
    /// </summary>
    private static readonly RoundRobinPool queuePool = new RoundRobinPool(-1);

    private readonly DispatcherThread queue;
    private WriteableBitmap bitmap;

    public JpegFrameEncoder(bool useQueue = true)
    {
        if (useQueue)
            queue = queuePool.Acquire();
    }

    /// <summary>
    /// Locks a bitmap matching info and returns its back buffer; it stays locked until ReadChunk
    /// unlocks it.
    /// </summary>
    public IntPtr GetBufferSize(BitmapInfo info)
    {
        if (queue == null)
            return LockBackBuffer(info);
        var result = IntPtr.Zero;
        // result is read right after Invoke, so this relies on Invoke running the lambda before it
        // returns.
        queue.Invoke(() => { result = LockBackBuffer(info); });
        return result;
    }

    private IntPtr LockBackBuffer(BitmapInfo info)
    {
        EnsureBitmap(info);
        bitmap.Lock();
        return bitmap.BackBuffer;
    }

    public int ReadChunk(int quality, byte[] output)
    {
        if (queue == null)
            return EncodeBackBuffer(quality, output);
        var result = 0;
        queue.Invoke(() => { result = EncodeBackBuffer(quality, output); });
        return result;
    }

    private int EncodeBackBuffer(int quality, byte[] output)
    {
        // Needs a prior GetBufferSize, which created and locked the bitmap; the dirty rect covers
        // the whole image so the writes made through the back buffer take effect before Unlock.
        bitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
        bitmap.Unlock();
        // The stream wraps output at its fixed size, so the JPEG must fit in the array; Position
        // after Save is the byte count returned.
        using (var stream = new MemoryStream(output))
        {
            CreateEncoder(quality).Save(stream);
            stream.Flush();
            return (int)stream.Position;
        }
    }

    public int EncodeFrame(byte[] pixels, int length, BitmapInfo info, int quality, byte[] output)
    {
        if (queue == null)
            return EncodePixels(pixels, length, info, quality, output);
        var result = 0;
        queue.Invoke(() => { result = EncodePixels(pixels, length, info, quality, output); });
        return result;
    }

    private int EncodePixels(byte[] pixels, int length, BitmapInfo info, int quality, byte[] output)
    {
        EnsureBitmap(info);
        var rect = new Int32Rect(0, 0, info.Width, info.Height);
        bitmap.WritePixels(rect, pixels, info.Stride, 0);
        using (var stream = new MemoryStream(output))
        {
            CreateEncoder(quality).Save(stream);
            stream.Flush();
            return (int)stream.Position;
        }
    }

    private void EnsureBitmap(BitmapInfo info)
    {
        PixelFormat format = PixelFormatMapper.ToPixelFormat(info.Format);
        // Reused while width, height and format match; e.g. 640x480 frames share one bitmap until
        // a 320x240 frame replaces it.
        if (bitmap == null || bitmap.PixelWidth != info.Width || bitmap.PixelHeight != info.Height || bitmap.Format != format)
            bitmap = new WriteableBitmap(info.Width, info.Height, 96d, 96d, format, null);
    }

    private JpegBitmapEncoder CreateEncoder(int quality)
    {
        var encoder = new JpegBitmapEncoder
        {
            FlipHorizontal = false,
            FlipVertical = false,
            QualityLevel = quality,
            Rotation = Rotation.Rotate0
        };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        return encoder;
    }
}
