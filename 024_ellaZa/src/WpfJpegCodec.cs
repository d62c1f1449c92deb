using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using cytaRia.Imaging;

/// <summary>
/// Кодирование кадров в JPEG средствами WPF.
/// </summary>
internal sealed class WpfJpegCodec : IBitmapEncoder
{
    /// <summary>
    /// Shared by all instances; each codec is bound to one dispatcher thread from the pool when it
    /// is created.
    /// </summary>
    private static readonly RoundRobinPool Threads = new RoundRobinPool(-1);

    private readonly DispatcherThread _thread;

    private WriteableBitmap _bitmap;

    /// <summary>
    /// Создать.
    /// </summary>
    /// <param name="useThread">Выполнять кодирование в отдельном потоке.</param>
    public WpfJpegCodec(bool useThread = true)
    {
        // Every WriteableBitmap call for this instance must happen on the chosen thread, since WPF
        // objects belong to the thread that created them.
        if (useThread)
            _thread = Threads.Next();
    }

    /// <summary>
    /// Заблокировать изображение и получить указатель на его буфер.
    /// </summary>
    /// <param name="info">Параметры изображения.</param>
    /// <returns>Указатель на буфер.</returns>
    public IntPtr LockBackBuffer(BitmapInfo info)
    {
        if (_thread == null)
            return LockBackBufferCore(info);
        var pointer = IntPtr.Zero;
        _thread.RunSync(() => pointer = LockBackBufferCore(info));
        return pointer;
    }

    private IntPtr LockBackBufferCore(BitmapInfo info)
    {
        // _bitmap is created only by EnsureBitmap, which is called here so the bitmap matches info
        // before locking.
        EnsureBitmap(info);
        _bitmap.Lock();
        return _bitmap.BackBuffer;
    }

    /// <summary>
    /// Закодировать заполненный через буфер кадр.
    /// </summary>
    /// <param name="quality">Качество JPEG.</param>
    /// <param name="target">Куда поместить результат.</param>
    /// <returns>Количество байтов результата.</returns>
    public int Fill(int quality, byte[] target)
    {
        if (_thread == null)
            return FillCore(quality, target);
        var result = 0;
        _thread.RunSync(() => result = FillCore(quality, target));
        return result;
    }

    private int FillCore(int quality, byte[] target)
    {
        // The whole image is marked dirty and unlocked before encoding so that the pixels written
        // through the back buffer are seen.
        _bitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight));
        _bitmap.Unlock();
        // The stream wraps the caller's array and cannot grow, so a JPEG larger than target
        // throws.
        using (var stream = new MemoryStream(target))
        {
            CreateEncoder(quality).Save(stream);
            stream.Flush();
            // The position after saving is the number of JPEG bytes written.
            return (int)stream.Position;
        }
    }

    /// <summary>
    /// Закодировать кадр.
    /// </summary>
    /// <param name="source">Исходные пиксели.</param>
    /// <param name="offset">Смещение до начала пикселей.</param>
    /// <param name="info">Параметры изображения.</param>
    /// <param name="quality">Качество JPEG.</param>
    /// <param name="target">Куда поместить результат.</param>
    /// <returns>Количество байтов результата.</returns>
    public int Encode(byte[] source, int offset, BitmapInfo info, int quality, byte[] target)
    {
        if (_thread == null)
            return EncodeCore(source, offset, info, quality, target);
        var result = 0;
        _thread.RunSync(() => result = EncodeCore(source, offset, info, quality, target));
        return result;
    }

    private int EncodeCore(byte[] source, int offset, BitmapInfo info, int quality, byte[] target)
    {
        EnsureBitmap(info);
        var rect = new System.Windows.Int32Rect(0, 0, info.Width, info.Height);
        _bitmap.WritePixels(rect, source, info.Stride, offset);
        using (var stream = new MemoryStream(target))
        {
            CreateEncoder(quality).Save(stream);
            stream.Flush();
            return (int)stream.Position;
        }
    }

    private void EnsureBitmap(BitmapInfo info)
    {
        PixelFormat format = PixelFormatMap.ToPixelFormat(info.Format);
        // The bitmap is reused across frames and recreated only when size or format change.
        if (_bitmap == null || _bitmap.PixelWidth != info.Width || _bitmap.PixelHeight != info.Height
            || _bitmap.Format != format)
            _bitmap = new WriteableBitmap(info.Width, info.Height, 96d, 96d, format, null);
    }

    private JpegBitmapEncoder CreateEncoder(int quality)
    {
        // Each call builds a new encoder, because a WPF encoder can save only once.
        var encoder = new JpegBitmapEncoder { FlipHorizontal = false, FlipVertical = false };
        encoder.QualityLevel = quality;
        encoder.Rotation = Rotation.Rotate0;
        encoder.Frames.Add(BitmapFrame.Create(_bitmap));
        return encoder;
    }
}
