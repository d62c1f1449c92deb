/*
 * Frame compression choices, with Description attributes giving display text for Jpeg and
 * BackgroundSubtraction.
 */
using System.ComponentModel;

namespace ellaZa.Compression
{
    public enum CompressionMethod
    {
        None = 0,
        [Description("JPEG")]
        Jpeg = 1,
        [Description("Background subtraction")]
        BackgroundSubtraction = 2,
    }
}
