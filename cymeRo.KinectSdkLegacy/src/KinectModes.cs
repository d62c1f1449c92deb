/*
 * Describes the Kinect v2 capture modes. Each mode pairs a frame rate with a 512x424 depth channel
 * and, optionally, a YUYV colour channel. All lists only the 540-line colour mode and the
 * depth-only mode.
 */
using cymeRo.Base.VideoSource;
using System.Collections.Generic;

namespace cymeRo.Kinect2
{
    internal static class KinectModes
    {
        private static readonly VideoResolution InfraredResolution = new VideoResolution(512, 424);
        /// <summary>
        /// Static initializers run in the order they are written. This field must stay above the
        /// modes that read it, or they are built with a frame rate of 0.
        /// </summary>
        private static int FramesPerSecond = 30;

        public static readonly VideoMode DepthAndColor1080 = new VideoMode(
            FramesPerSecond,
            new ChannelDescriptor(VideoFormat.Depth, InfraredResolution),
            new ChannelDescriptor(VideoFormat.Yuyv, VideoResolution.HD1080));

        public static readonly VideoMode DepthAndColor540 = new VideoMode(
            FramesPerSecond,
            new ChannelDescriptor(VideoFormat.Depth, InfraredResolution),
            new ChannelDescriptor(VideoFormat.Yuyv, new VideoResolution(960, 540)));

        public static readonly VideoMode DepthOnly = new VideoMode(
            FramesPerSecond,
            new ChannelDescriptor(VideoFormat.Depth, InfraredResolution));

        public static readonly IEnumerable<VideoMode> All = new[] { DepthAndColor540, DepthOnly };
    }
}
