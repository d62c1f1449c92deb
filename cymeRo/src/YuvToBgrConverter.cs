/*
 * Converts YUV frames to BGR into a single reusable image. The constructor picks the conversion
 * once from the YUV format, accepting packed 4:2:2 (YUYV) or I420 and throwing for any other.
 * GetBuffer hands out a new byte buffer for incoming data, and SetBuffer converts that buffer into
 * the image and releases both afterwards.
 */
using cytaRia.Imaging;
using System;

sealed class YuvToBgrConverter : IImageSource
{
    readonly int width;
    readonly int height;
    readonly int bufferSize;
    readonly BitmapInfoSource image;
    readonly Action<byte[], byte[]> convert;

    public YuvToBgrConverter(IVideoSource2 source, YuvFormat format)
    {
        width = source.GetWidth();
        height = source.GetHeight();
        bufferSize = source.GetFrameCount();
        // The output image has the source's width and height; its bytes per pixel, passed to each
        // converter, come from this format.
        image = new BitmapInfoSource(width, height, (BitmapFormat)34);
        if (format == YuvFormat.Yuv422)
            convert = ConvertYuyv;
        else if (format == YuvFormat.I420)
            convert = ConvertI420;
        else
            throw new NotSupportedException(string.Format(EncryptedResourceLoader.GetString(382290080), format));
    }

    public IFrameBuffer GetBuffer()
    {
        // Each call allocates a new buffer of bufferSize bytes.
        return new SyncByteBuffer(bufferSize);
    }

    public BitmapFormat GetFormat()
    {
        return image.GetBitmapInfo().Format;
    }

    public IBitmapInfoProvider GetImage()
    {
        return image;
    }

    public void SetBuffer(IFrameBuffer buffer)
    {
        var source = buffer.GetBytes();
        try
        {
            var target = image.GetBytes();
            // Nested try blocks reset the image even if conversion throws, and reset the incoming
            // buffer even if taking the image bytes fails.
            try
            {
                convert(source, target);
            }
            finally
            {
                image.Reset();
            }
        }
        finally
        {
            buffer.Reset();
        }
    }

    void ConvertYuyv(byte[] source, byte[] target)
    {
        ImageConverters.YuyvToBgr(source, width, height, target, BitmapFormatExtensions.BytesPerPixel(GetFormat()));
    }

    void ConvertI420(byte[] source, byte[] target)
    {
        ImageConverters.I420ToBgr(source, width, height, target, BitmapFormatExtensions.BytesPerPixel(GetFormat()));
    }
}
