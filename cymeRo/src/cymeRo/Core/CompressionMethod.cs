using System.ComponentModel;

namespace cymeRo.Core
{
    /// <summary>
    /// Compression method of color images.
    /// </summary>
    public enum CompressionMethod
    {
        /// <summary>
        /// No compression.
        /// </summary>
        None,
        /// <summary>
        /// JPEG.
        /// </summary>
        [Description("JPEG")]
        Jpeg,
        /// <summary>
        /// Background subtraction.
        /// </summary>
        [Description("Background subtraction")]
        BackgroundSubtraction,
        /// <summary>
        /// Has the same description as Jpeg, so both show the same text wherever the description is
        /// displayed.
        /// </summary>
        [Description("JPEG")]
        JpegRaw
    }
}
