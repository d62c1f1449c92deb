/*
 * Each call creates a JpegDecompressor whose output pixel format is the one passed in.
 */
namespace ellaZa.WpfTools
{
    using ellaZa;
    using ellaZa.Codecs.ImageLike.Color;

    public class JpegDecompressorFactory : IJpegDecompressorFactory
    {
        public IJpegDecompressor Create(BitmapFormat bitmapFormat)
        {
            return new JpegDecompressor(bitmapFormat);
        }
    }
}
