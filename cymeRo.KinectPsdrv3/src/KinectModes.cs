/*
 * Defines the offered video modes: each has an 11-bit depth channel at VGA or QVGA, 30 frames per
 * second, and optionally an RGB channel at VGA.
 */
using System.Collections.Generic;
using cymeRo.Base.VideoSource;

namespace cymeRo.KinectPsdrv3
{
    #region Class KinectModes

    internal static class KinectModes
    {
        private static VideoMode KinectMode(VideoResolution resolution, int framesPerSecond, bool withRgb)
        {
            return new VideoMode(framesPerSecond,
                new ChannelDescriptor(VideoFormat.Depth11Bit, resolution),
                withRgb ? new ChannelDescriptor(VideoFormat.RGB, VideoResolution.VGA) : null);
        }

        public static readonly VideoMode VGAat30withRgb = KinectMode(VideoResolution.VGA, 30, true);
        public static readonly VideoMode QVGAat30withRgb = KinectMode(VideoResolution.QVGA, 30, true);
        public static readonly VideoMode VGAat30withoutRgb = KinectMode(VideoResolution.VGA, 30, false);
        public static readonly VideoMode QVGAat30withoutRgb = KinectMode(VideoResolution.QVGA, 30, false);

        /// <summary>
        /// Lists only the two VGA modes, with and without RGB; the QVGA modes are not in this set.
        /// </summary>
        public static readonly IEnumerable<VideoMode> All = new VideoMode[] { VGAat30withRgb, VGAat30withoutRgb };
    }

    #endregion
}
