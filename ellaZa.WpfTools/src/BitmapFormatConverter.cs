/*
 * Translates between the library's BitmapFormat values and WPF PixelFormats in both directions, as
 * extension methods. The static constructor fills the forward table once and builds the reverse
 * table from it, so the two stay inverse, and both are only read afterwards. Only Gray8, BGR24,
 * BGR32 and RGB24 are mapped. Any other value, in either direction, throws NotSupportedException
 * rather than falling back to a default.
 */
namespace ellaZa.WpfTools
{
    using System;
    using System.Collections.Generic;

    using ellaZa;

    using System.Windows.Media;

    public static class BitmapFormatConverter
    {
        private static readonly Dictionary<BitmapFormat, PixelFormat> bitmapToPixelFormatMap;
        private static readonly Dictionary<PixelFormat, BitmapFormat> pixelToBitmapFormatMap;

        static BitmapFormatConverter()
        {
            bitmapToPixelFormatMap = new Dictionary<BitmapFormat, PixelFormat>
                {
                    { BitmapFormat.Gray8, PixelFormats.Gray8 },
                    { BitmapFormat.BGR24, PixelFormats.Bgr24 },
                    { BitmapFormat.BGR32, PixelFormats.Bgr32 },
                    { BitmapFormat.RGB24, PixelFormats.Rgb24 },
                };
            // Built by inverting the forward table, so adding one pair above is enough for both
            // directions.
            pixelToBitmapFormatMap = new Dictionary<PixelFormat, BitmapFormat>();
            foreach (var format in bitmapToPixelFormatMap.Keys)
            {
                pixelToBitmapFormatMap[bitmapToPixelFormatMap[format]] = format;
            }
        }

        public static PixelFormat ToPixelFormat(this BitmapFormat bitmapFormat)
        {
            PixelFormat format;
            if (!bitmapToPixelFormatMap.TryGetValue(bitmapFormat, out format))
            {
                throw new NotSupportedException("This bitmap format is not supported: " + bitmapFormat);
            }
            return format;
        }

        public static BitmapFormat ToBitmapFormat(this PixelFormat pixelFormat)
        {
            BitmapFormat format;
            if (!pixelToBitmapFormatMap.TryGetValue(pixelFormat, out format))
            {
                throw new NotSupportedException("This pixel format is not supported: " + pixelFormat);
            }
            return format;
        }
    }
}
