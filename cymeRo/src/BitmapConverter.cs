using System.IO;
using System.Windows.Media.Imaging;
using cytaRia.Imaging;


/// <summary>
/// Decodes one JPEG frame into a caller-supplied pixel buffer in the configured bitmap format.
/// </summary>
internal sealed class BitmapConverter : IFrameConverter
{
  private readonly BitmapFormat _bitmapFormat;

  public BitmapConverter(BitmapFormat bitmapFormat = BitmapFormat.Bgra32)
  {
    _bitmapFormat = bitmapFormat;
  }
  public BitmapFormat GetBitmapFormat() => _bitmapFormat;
  public int Convert(
    byte[] buffer,
    int offset,
    int count,
    byte[] outputBuffer,
    out BitmapInfo outputBitmapInfo)
  {
    // The stream wraps only the count bytes starting at offset, so the rest of the buffer is never
    // read.
    using (var memStream = new MemoryStream(buffer, offset, count))

    {
      // IgnoreImageCache and BitmapCacheOption.None keep WPF from reusing a cached decode of
      // earlier bytes.
      var frameDecoder = new JpegBitmapDecoder(
        memStream,
        BitmapCreateOptions.IgnoreImageCache,
        BitmapCacheOption.None);

      // Only the first frame of the JPEG is used.
      BitmapSource frame = frameDecoder.Frames[0];

      outputBitmapInfo = new BitmapInfo
      {
        Width = frame.PixelWidth,
        Height = frame.PixelHeight,
        Format = _bitmapFormat
      };

      // Conversion runs only when the decoded format differs from the target, so matching frames
      // are copied without an extra pass.
      if (frame.Format != PixelFormatMapper.ToPixelFormat(_bitmapFormat))
      {
        frame = new FormatConvertedBitmap(frame, PixelFormatMapper.ToPixelFormat(_bitmapFormat), null, 0);
      }
      // outputBuffer must hold at least Stride times Height bytes, or CopyPixels throws.
      frame.CopyPixels(outputBuffer, outputBitmapInfo.Stride, 0);

    }
    return outputBitmapInfo.ImageSizeInBytes;
  }

}
