/*
 * Builds the fixed set of 30 fps video modes that a depth camera may run in. Each mode has a depth
 * channel and, optionally, an RGB24 channel. The extension methods turn a mode's channels into
 * OpenNI map output settings. The video source offers All or AllWithoutRgb depending on whether
 * the device has an image node, and Init passes the chosen mode through the two extension methods.
 */
using cymeRo.Base.VideoSource;
using OpenNI;

namespace cymeRo.Xtion
{
    internal static class XtionModes
    {
        /// <summary>
        /// Without RGB the secondary channel is null, which Init uses to skip image setup. With RGB
        /// the secondary channel takes rgbResolution, or the depth resolution if none is given.
        /// </summary>
        private static VideoMode XtionMode(VideoResolution resolution, int framesPerSecond, bool withRgb, VideoResolution? rgbResolution = null)
        {
            return new VideoMode(framesPerSecond,
                                 new ChannelDescriptor(VideoFormat.Depth, resolution),
                                 withRgb ? new ChannelDescriptor(VideoFormat.BitmapRgb24, rgbResolution ?? resolution) : null);
        }

        /// <summary>
        /// Gets the output mode of the primary (depth) channel.
        /// </summary>
        public static MapOutputMode GetPrimaryOutputMode(this VideoMode mode)
        {
            // Both channels share the mode's single frame rate. GetSecondaryOutputMode needs a
            // non-null secondary descriptor, so Init calls it only for modes that have one.
            return new MapOutputMode { XRes = mode.PrimaryChannelDescriptor.Resolution.Width, YRes = mode.PrimaryChannelDescriptor.Resolution.Height, FPS = mode.FramesPerSecond };
        }

        /// <summary>
        /// Gets the output mode of the secondary (image) channel.
        /// </summary>
        public static MapOutputMode GetSecondaryOutputMode(this VideoMode mode)
        {
            return new MapOutputMode { XRes = mode.SecondaryChannelDescriptor.Resolution.Width, YRes = mode.SecondaryChannelDescriptor.Resolution.Height, FPS = mode.FramesPerSecond };
        }

        public static readonly VideoMode Vga30WithRgb = XtionMode(VideoResolution.VGA, 30, true);
        public static readonly VideoMode Vga30WithoutRgb = XtionMode(VideoResolution.VGA, 30, false);
        /// <summary>
        /// Pairs QVGA depth with VGA color, which makes it the only mode whose two channels differ
        /// in size.
        /// </summary>
        public static readonly VideoMode Qvga30WithRgb = XtionMode(VideoResolution.QVGA, 30, true, VideoResolution.VGA);
        public static readonly VideoMode Qvga30WithoutRgb = XtionMode(VideoResolution.QVGA, 30, false);

        public static readonly VideoMode[] All = { Vga30WithRgb, Vga30WithoutRgb, Qvga30WithRgb, Qvga30WithoutRgb };
        public static readonly VideoMode[] AllWithoutRgb = { Vga30WithoutRgb, Qvga30WithoutRgb };
    }
}
