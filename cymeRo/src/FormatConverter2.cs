using cytaRia.Imaging;
using System;

/// <summary>
/// Converts bitmaps of one description into the given BGR format (Bgr24 or Bgr32) of the same size, into one output
/// bitmap that every call reuses. Inputs are Rgb24 or a BGR format (3 or 4 bytes per pixel).
/// </summary>
internal sealed class FormatConverter2 : IBitmapProcessor
{
    private readonly BitmapInfo input;
    private readonly BitmapInfoSource output;

    public FormatConverter2(BitmapInfo input, BitmapFormat outputFormat)
    {
        this.input = input;
        output = new BitmapInfoSource(input.Width, input.Height, outputFormat);
    }

    public BitmapFormat GetBitmapFormat()
    {
        return output.GetBitmapInfo().Format;
    }

    public IBitmapInfoProvider ProcessBitmap(IBitmapInfoProvider bitmap)
    {
        if (bitmap.GetBitmapInfo() != input)
            throw new ArgumentOutOfRangeException(nameof(bitmap));
        var pixelCount = input.Width * input.Height;
        var targetBytesPerPixel = GetBitmapFormat().BytesPerPixel();
        bitmap.Subscribe(source => output.Subscribe(target =>
        {
            if (input.Format == BitmapFormat.Rgb24)
                ImageConverters.RgbToBgr(source, 3, pixelCount, target, targetBytesPerPixel);
            else
                ImageConverters.BgrToBgr(source, input.Format.BytesPerPixel(), pixelCount, target, targetBytesPerPixel);
        }));
        return output;
    }
}
