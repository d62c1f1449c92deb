/*
 * Holds one compression method plus a JPEG quality setting, starting as CompressionMethod.None
 * with quality 70.
 */
namespace ellaZa.Compression
{
    internal class CompressionOptions
    {
        private CompressionMethod compressionMethod;
        private int jpegQuality = DefaultJpeqQuality;

        public CompressionOptions()
        {
        }

        public static readonly int MinJpegQuality = 30;
        public static readonly int MaxJpegQuality = 100;
        public static readonly int DefaultJpeqQuality = 70;

        /// <summary>
        /// Each read returns a new instance, so changing one result never affects later reads.
        /// </summary>
        public static CompressionOptions None
        {
            get { return new CompressionOptions(); }
        }

        public CompressionMethod CompressionMethod
        {
            get { return compressionMethod; }
            set { compressionMethod = value; }
        }

        public int JpegQuality
        {
            // The setter stores any int as given; nothing here compares it with MinJpegQuality or
            // MaxJpegQuality.
            get { return jpegQuality; }
            set { jpegQuality = value; }
        }
    }
}
