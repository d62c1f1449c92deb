using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Codecs.ImageLike.Color.Bayer;
using ellaZa.Compression;

namespace ellaZa.Migration
{
    /// <summary>
    /// Converts raw video frame to bayer video item using MS Kinect Sensor data format.
    /// </summary>
    internal class KinectBayerItemConverter : BayerItemConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="KinectBayerItemConverter"/> class.
        /// </summary>
        /// <param name="sourceRect">The bounding box of source area of the frame.</param>
        /// <param name="stride">The stride of the frame in pixels.</param>
        /// <param name="compression">The compression options.</param>
        /// <param name="jpegCompressionFactory">The jpeg compression factory.</param>
        public KinectBayerItemConverter(Rect sourceRect, int stride,
            CompressionOptions compression, IJpegCompressorFactory jpegCompressionFactory)
            : base(sourceRect, stride, compression, jpegCompressionFactory,
                CreateItemHeader(sourceRect.Width, sourceRect.Height),
                GetStartingSourceOffsets(sourceRect, stride))
        {
        }

        /// <summary>
        /// The item keeps the source tile size, unlike the raw camera converter, which folds the
        /// tile into a different shape.
        /// </summary>
        private static BayerItemHeader CreateItemHeader(int sourceWidth, int sourceHeight)
        {
            var header = new BayerItemHeader();
            header.Width = sourceWidth;
            header.Height = sourceHeight;
            header.BayerPattern = BayerPattern.GBRG;
            return header;
        }

        private static int[] GetStartingSourceOffsets(Rect sourceRect, int stride)
        {
            // This is the byte offset of the tile's top-left pixel. Stride is a byte count here,
            // and each pixel takes 4 bytes.
            int startx = sourceRect.Y * stride + sourceRect.X * 4;
            // Each offset is byte 2 of the top-left pixel of one tile quadrant. For a 640x480 tile
            // at X=640 in a 1280-wide frame, startx is 2560 and the offsets are 2562, 3842,
            // 1231362 and 1232642.
            return new int[] {
                startx  + 2, // Green pixel of First line (yeild R G R G R G R)
                startx  + sourceRect.Width / 2 * 4 + 2, // Green pixel of Second line (yeild B G B G B G B) 
                startx  + sourceRect.Height / 2 * stride + 2, // Green pixel of column skipped line (yeild B G B G B G B)
                startx  + sourceRect.Height / 2 * stride + sourceRect.Width / 2 * 4 + 2// Green pixel of column and row skipped line (yeild R G R G R G R)
            };
        }
    }
}
