/*
 * Holds a crop-region byte pair, a bitmap format and width and height, all fixed at construction,
 * and returns the region and format as stored. It also maps a colour format to three channel
 * values. The three-argument ConvertFrame forwards to the overload that has an out double and
 * drops that value.
 */
using System;
using cytaRia.Imaging;

internal sealed partial class BitmapSurface : IImageDataHolder
{
    private readonly int m_Width;
    private readonly int m_Height;
    private readonly ByteArrayPair m_Data;
    private readonly BitmapFormat m_Format;

    public BitmapSurface(ByteArrayPair data, BitmapFormat format, int width, int height)
    {
        m_Data = data;
        m_Format = format;
        m_Width = width;
        m_Height = height;
    }

    public ByteArrayPair GetCropRegion()
    {
        return m_Data;
    }

    public BitmapFormat GetFormat()
    {
        return m_Format;
    }

    public void ConvertFrame(byte[] source, int offset, byte[] target)
    {
        double unused;
        ConvertFrame(source, offset, target, out unused);
    }

    /// <summary>
    /// Rgb24 and the two BGR formats share the second value but swap the first and third (1 and 2
    /// versus 2 and 1). Any other format, Gray8 included, throws NotSupportedException naming the
    /// format.
    /// </summary>
    internal static void GetChannelInfo(BitmapFormat format, out byte first, out byte second, out byte third)
    {
        if (format == BitmapFormat.Rgb24)
        {
            first = 1;
            second = 254;
            third = 2;
            return;
        }
        if (format == BitmapFormat.Bgr24 || format == BitmapFormat.Bgr32)
        {
            first = 2;
            second = 254;
            third = 1;
            return;
        }
        throw new NotSupportedException(StringLookup.Get(-1322485225) + format.ToString() + StringLookup.Get(-1322485152));
    }
}
