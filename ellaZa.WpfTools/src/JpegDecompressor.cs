/*
 * Decodes a JPEG held in a byte range into a caller-supplied pixel buffer. The output format is
 * fixed at construction, BGR32 by default, and FormatConvertedBitmap is used only when the decoded
 * frame's format differs from it.
 */
namespace ellaZa.WpfTools
{
    using System.IO;

    using ellaZa;
    using ellaZa.Codecs.ImageLike.Color;

    using System.Windows.Media.Imaging;

    public class JpegDecompressor : IJpegDecompressor
    {
        private readonly BitmapFormat format;

        public JpegDecompressor(BitmapFormat outputFormat = BitmapFormat.BGR32)
        {
            format = outputFormat;
        }

        public BitmapFormat OutputFormat
        {
            get
            {
                return format;
            }
        }

        public int Decompress(byte[] data, int offset, int length, byte[] outBuffer, out BitmapInfo bitmapInfo)
        {
            using (var memStream = new MemoryStream(data, offset, length))
            {
                // With BitmapCacheOption.None the pixels are read from the stream on demand, so
                // CopyPixels must run inside this using block, before memStream is disposed.
                var decoder = new JpegBitmapDecoder(
                    memStream,
                    BitmapCreateOptions.IgnoreImageCache,
                    BitmapCacheOption.None);
                BitmapSource bitmapFrame = decoder.Frames[0];

                bitmapInfo = new BitmapInfo()
                {
                    Width = bitmapFrame.PixelWidth,
                    Height = bitmapFrame.PixelHeight,
                    Format = format
                };
                if (bitmapFrame.Format != format.ToPixelFormat())
                {
                    bitmapFrame = new FormatConvertedBitmap(
                        bitmapFrame,
                        format.ToPixelFormat(),
                        null,
                        0.0);
                }
                // outBuffer must hold at least ImageSizeInBytes, and rows are written at the
                // Stride that BitmapInfo gives for the output format.
                bitmapFrame.CopyPixels(outBuffer, bitmapInfo.Stride, 0);

                return bitmapInfo.ImageSizeInBytes;
            }
        }
    }
}
