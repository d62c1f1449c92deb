/*
 * Callers obtain an IJpegCompressor through this interface's Create method.
 */
namespace ellaZa.Migration
{
  using ellaZa.Codecs.ImageLike.Color;
    public interface IJpegCompressorFactory
    {
      IJpegCompressor Create();
    }
}
