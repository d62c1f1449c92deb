using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Codecs.ImageLike.Color.Bayer;
using ellaZa.Compression;

namespace ellaZa.Migration
{
    /// <summary>
    /// Converts raw video frame to bayer video item using PS3 Eye Camera data format.
    /// </summary>
    internal class PsEyeBayerItemConverter : BayerItemConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PsEyeBayerItemConverter"/> class.
        /// </summary>
        /// <param name="sourceRect">The bounding box of source area of the frame.</param>
        /// <param name="stride">The stride of the frame in pixels.</param>
        /// <param name="compression">The compression options.</param>
        /// <param name="jpegCompressionFactory">The jpeg compression factory.</param>
        public PsEyeBayerItemConverter(Rect sourceRect, int stride,
            CompressionOptions compression, IJpegCompressorFactory jpegCompressionFactory)
            : base(sourceRect, stride, compression, jpegCompressionFactory,
                CreateItemHeader(sourceRect.Width, sourceRect.Height),
                GetStartingSourceOffsets(sourceRect, stride))
        {
        }

        /// <summary>
        /// The tile holds a folded camera frame, so the item is twice as wide and half as high: a
        /// 320x960 tile becomes a 640x480 item.
        /// </summary>
        private static BayerItemHeader CreateItemHeader(int sourceWidth, int sourceHeight)
        {
            var header = new BayerItemHeader();
            header.Width = sourceWidth * 2;
            header.Height = sourceHeight / 2;
            header.BayerPattern = BayerPattern.GBRG;
            return header;
        }

        private static int[] GetStartingSourceOffsets(Rect sourceRect, int stride)
        {
            // This is the byte offset of the tile's top-left pixel. Stride counts bytes, and each
            // pixel takes 4.
            int startx = sourceRect.Y * stride + sourceRect.X * 4;
            // These are the starts of the rows at 0, 1/4, 1/2 and 3/4 of the tile height. For a
            // 960-high tile they are rows 0, 240, 480 and 720.
            return new int[] {
                startx, // Block of First line
                startx + sourceRect.Height / 4 * stride, // Block of Second line (skip)
                startx + sourceRect.Height / 2 * stride, // Block of Thrird line
                startx + sourceRect.Height  * 3 / 4 * stride // Block of Fourth line (skip)
            };
        }
    }
}
