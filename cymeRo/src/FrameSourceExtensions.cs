/*
 * Converts between an UndistortedFrameSource's background buffers and WPF bitmaps.
 * RenderToBitmapSource produces a double-height image with one half above the other, and
 * ToFrameBuffers splits such an image back into a PixelBufferPair after checking its size and
 * format. RenderBitmap captures one rendered frame by briefly swapping the source's active sink
 * for a BitmapFrameConverter.
 */
using System;
using System.Windows.Media.Imaging;

static class FrameSourceExtensions
{
    public static bool HasVisibleBackground(this UndistortedFrameSource source)
    {
        // The background counts as visible unless FrameExtensions.IsNearlyConstant judges it
        // nearly constant.
        return !FrameExtensions.IsNearlyConstant(source.GetSettings().Background);
    }

    public static BitmapSource RenderBitmap(this UndistortedFrameSource source, bool color)
    {
        var bitmap = new BitmapFrameConverter();
        var viewSink = source.GetActiveSink();
        try
        {
            source.SetActiveSink(bitmap);
            source.RequestBackground(color);
        }
        finally
        {
            // Restoring in finally puts the view sink back even when RequestBackground throws.
            source.SetActiveSink(viewSink);
        }
        // The converter holds whatever was delivered to it during RequestBackground; freezing the
        // bitmap lets it be used from other threads.
        var result = bitmap.CreateBitmap();
        result.Freeze();
        return result;
    }

    public static PixelBufferPair ToFrameBuffers(this UndistortedFrameSource source, BitmapSource bitmap)
    {
        // Width must match exactly; height may be one frame or two frames stacked, the lower one
        // becoming the foreground.
        if (bitmap.PixelWidth != source.GetSettingsWidth())
            throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382308199), EncryptedResourceLoader.GetString(382307983));
        if (bitmap.PixelHeight != source.GetSettingsHeight() && bitmap.PixelHeight != 2 * source.GetSettingsHeight())
            throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382308199), EncryptedResourceLoader.GetString(382307983));
        if (source.HasAgvSettings() && bitmap.Format != System.Windows.Media.PixelFormats.Gray16)
            throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382308044), EncryptedResourceLoader.GetString(382308056));
        // For these settings types the bitmap is converted to the source's own pixel format when
        // it differs; calibration settings accept the bitmap's format as it is, and any other
        // settings type throws.
        if (source.GetSettings() is IBitmapFormatProvider || source.GetSettings() is IOptionalCountSource)
        {
            var format = PixelFormatMapper.ToPixelFormat(source.GetBitmapFormat2());
            if (bitmap.Format != format)
            {
                bitmap = new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmap, format, null, 1.0);
                bitmap.Freeze();
            }
        }
        else if (!(source.GetSettings() is ICalibrationSource))
        {
            throw new NotImplementedException(EncryptedResourceLoader.GetString(382307841) + source.GetFirmwareVersion() + EncryptedResourceLoader.GetString(382307890));
        }
        // For a 640 x 480 Gray16 bitmap this is 640 * 480 * 16 / 8 = 614400 bytes, and the stride
        // length / height is 1280.
        var size = source.GetSettingsWidth() * source.GetSettingsHeight() * bitmap.Format.BitsPerPixel / 8;
        var length = size;
        var background = new byte[length];
        var rectangle = new System.Windows.Int32Rect(0, 0, source.GetSettingsWidth(), source.GetSettingsHeight());
        bitmap.CopyPixels(rectangle, background, length / source.GetSettingsHeight(), 0);
        // For a single-height bitmap both halves of the pair are the same array.
        var foreground = background;
        if (bitmap.PixelHeight == 2 * source.GetSettingsHeight())
        {
            foreground = new byte[length];
            rectangle.Y = source.GetSettingsHeight();
            bitmap.CopyPixels(rectangle, foreground, length / source.GetSettingsHeight(), 0);
        }
        return new PixelBufferPair(background, foreground);
    }

    public static BitmapSource RenderToBitmapSource(this UndistortedFrameSource source)
    {
        if (!source.HasAgvSettings())
            return RenderColorAndDepth(source);
        return RenderStoredBackground(source);
    }

    static BitmapSource RenderStoredBackground(UndistortedFrameSource source)
    {
        // Stored buffers are written as Gray16, two bytes per pixel, hence the stride of width *
        // 2; primary goes on top and secondary below.
        var background = new System.Windows.Media.Imaging.WriteableBitmap(source.GetSettingsWidth(), source.GetSettingsHeight() * 2, 96.0, 96.0, System.Windows.Media.PixelFormats.Gray16, null);
        var rectangleForeground = new System.Windows.Int32Rect(0, 0, source.GetSettingsWidth(), source.GetSettingsHeight());

        background.WritePixels(rectangleForeground, source.GetSettings().Background.primary, rectangleForeground.Width * 2, 0);
        rectangleForeground.Y = source.GetSettingsHeight();
        background.WritePixels(rectangleForeground, source.GetSettings().Background.secondary, rectangleForeground.Width * 2, 0);
        background.Freeze();

        return background;
    }

    static BitmapSource RenderColorAndDepth(UndistortedFrameSource source)
    {
        var color = source.RenderBitmap(true);
        var depth = source.RenderBitmap(false);
        // The result keeps the colour frame's format and DPI and stacks the colour frame above the
        // depth frame.
        var result = new WriteableBitmap(color.PixelWidth, color.PixelHeight * 2, color.DpiX, color.DpiY, color.Format, null);
        result.Lock();
        var rectangle = new System.Windows.Int32Rect(0, 0, color.PixelWidth, color.PixelHeight);
        color.CopyPixels(rectangle, result.BackBuffer, result.BackBufferStride * result.PixelHeight, result.BackBufferStride);
        // The depth rows start color.PixelHeight strides into the back buffer, directly below the
        // colour rows.
        depth.CopyPixels(rectangle, result.BackBuffer + result.BackBufferStride * color.PixelHeight, result.BackBufferStride * depth.PixelHeight, result.BackBufferStride);
        result.Unlock();
        result.Freeze();
        return result;
    }
}
