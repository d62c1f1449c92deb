/*
 * Lists the compression methods for output, and a mutable holder pairing one method with a JPEG
 * quality.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ellaZa.Compression
{
    /// <summary>
    /// Video Codec type of output file
    /// </summary>
    [ComVisible(false)]
    public enum CompressionMethod
    {
        /// <summary>
        /// No compression (raw binary data)
        /// </summary>
        None,

        /// <summary>
        /// JPEG compression
        /// </summary>
        [Description("JPEG")]
        Jpeg,

        /// <summary>
        /// Background subtraction
        /// </summary>
        [Description("Background subtraction")]
        BackgroundSubtraction
    }

    class CompressionOptions
    {
        /// <summary>
        /// Defaults to None, the first enum member.
        /// </summary>
        private CompressionMethod compressionMethod;
        /// <summary>
        /// The property below stores any value unchecked; 30 to 100 is the span given by
        /// MinJpegQuality and MaxJpegQuality.
        /// </summary>
        private int jpegQuality = DefaultJpeqQuality;

        public CompressionOptions()
        {
        }

        public static readonly int MinJpegQuality = 30;
        public static readonly int MaxJpegQuality = 100;
        public static readonly int DefaultJpeqQuality = 70;

        /// <summary>
        /// Returns a new instance on every call, so changing one leaves the next unaffected; it has
        /// method None and quality 70.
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
            get { return jpegQuality; }
            set { jpegQuality = value; }
        }
    }
}
