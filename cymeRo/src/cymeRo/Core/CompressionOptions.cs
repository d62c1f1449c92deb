/*
 * Holds one compression method and a JPEG quality that starts at the default of 70, with bounds of
 * 30 and 100 exposed as static fields.
 */
namespace cymeRo.Core
{
    internal class CompressionOptions
    {
        public static readonly int MinJpegQuality = 30;
        public static readonly int MaxJpegQuality = 100;
        public static readonly int DefaultJpeqQuality = 70;

        private CompressionMethod compressionMethod;
        private int jpegQuality = DefaultJpeqQuality;

        /// <summary>
        /// Each access returns a new instance, so a caller changing it affects no one else.
        /// </summary>
        public static CompressionOptions None => new CompressionOptions();

        public CompressionMethod CompressionMethod { get => compressionMethod; set => compressionMethod = value; }
        public int JpegQuality { get => jpegQuality; set => jpegQuality = value; }
    }
}
