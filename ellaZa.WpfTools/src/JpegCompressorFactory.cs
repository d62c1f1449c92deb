/*
 * Each call returns a new JpegCompressor, bound to a pooled dispatcher thread.
 */
namespace ellaZa.WpfTools
{
    using ellaZa;
    using ellaZa.Codecs.ImageLike.Color;

    public class JpegCompressorFactory : IJpegCompressorFactory
    {
        public IJpegCompressor Create()
        {
            return new JpegCompressor();
        }
    }
}
