/*
 * Maps a stream kind to its frame size and type: any kind with the DepthQvga bit set uses QVGA
 * dimensions, every other kind uses VGA.
 */
using cymeRo.Base.VideoSource;

namespace cymeRo.KinectPsdrv3.Internals
{
    #region StreamKind Extensions

    internal static class StreamKindExtensions
    {
        public static bool IsLowResolution(this StreamKind kind)
        {
            return ((kind & StreamKind.DepthQvga) != 0);
        }

        public static int Width(this StreamKind kind)
        {
            return IsLowResolution(kind) ? VideoResolution.QVGA.Width : VideoResolution.VGA.Width;
        }

        public static int Height(this StreamKind kind)
        {
            return IsLowResolution(kind) ? VideoResolution.QVGA.Height : VideoResolution.VGA.Height;
        }

        public static int TotalPixels(this StreamKind kind)
        {
            return IsLowResolution(kind) ? VideoResolution.QVGA.TotalPixels : VideoResolution.VGA.TotalPixels;
        }

        public static bool IsDepth(this StreamKind kind)
        {
            // Every kind other than ColorVga counts as depth, so both depth resolutions return
            // true.
            return (kind != StreamKind.ColorVga);
        }
    }

    #endregion
}
