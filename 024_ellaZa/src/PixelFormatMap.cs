/*
 * Two-way mapping between BitmapFormat and the WPF PixelFormat, exposed as extension methods. It
 * covers four formats. The reverse table is built from the forward one, so the two directions
 * cannot drift apart.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using cytaRia.Imaging;

internal static class PixelFormatMap
{
    private static readonly Dictionary<BitmapFormat, PixelFormat> s_ToPixelFormat;
    private static readonly Dictionary<PixelFormat, BitmapFormat> s_ToBitmapFormat;

    static PixelFormatMap()
    {
        s_ToPixelFormat = new Dictionary<BitmapFormat, PixelFormat>()
        {
            {BitmapFormat.Gray8, PixelFormats.Gray8},
            {BitmapFormat.Bgr24, PixelFormats.Bgr24},
            {BitmapFormat.Bgr32, PixelFormats.Bgr32},
            {BitmapFormat.Rgb24, PixelFormats.Rgb24}
        };
        // Built by inverting the forward table. The four pixel formats are distinct, so each maps
        // back one to one. The indexer assignment would overwrite a duplicate rather than throw.
        s_ToBitmapFormat = new Dictionary<PixelFormat, BitmapFormat>();
        foreach (BitmapFormat format in s_ToPixelFormat.Keys)
        {
            s_ToBitmapFormat[s_ToPixelFormat[format]] = format;
        }
    }

    public static PixelFormat ToPixelFormat(this BitmapFormat format)
    {
        PixelFormat result;
        // Any format outside the four pairs throws NotSupportedException with the format name
        // appended.
        if (!s_ToPixelFormat.TryGetValue(format, out result))
        {
            throw new NotSupportedException(StringLookup.Get(-1322490044) + format.ToString());
        }
        return result;
    }

    public static BitmapFormat ToBitmapFormat(this PixelFormat format)
    {
        BitmapFormat result;
        // A WPF format with no entry, such as PixelFormats.Bgra32, throws instead of returning a
        // default.
        if (!s_ToBitmapFormat.TryGetValue(format, out result))
        {
            throw new NotSupportedException(StringLookup.Get(-1322490696) + format.ToString());
        }
        return result;
    }
}
