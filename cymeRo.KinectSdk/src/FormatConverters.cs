using cymeRo.Base.VideoSource;
using Microsoft.Kinect;

namespace cymeRo.KinectSdk
{
    internal static class FormatConverters
    {
        /// <summary>
        /// Every depth format maps to Depth, because the preprocessor always emits two bytes per
        /// pixel.
        /// </summary>
        public static VideoFormat ToVideoFormat(this DepthImageFormat depthFormat)
        {
            return VideoFormat.Depth;
        }

        /// <summary>
        /// Only VGA and QVGA are mapped, both at 30 fps; any other resolution gives Undefined,
        /// which callers must treat as unsupported.
        /// </summary>
        public static DepthImageFormat ToDepthImageFormat(this VideoResolution resolution)
        {
            if (resolution == VideoResolution.VGA)
                return DepthImageFormat.Resolution640x480Fps30;
            if (resolution == VideoResolution.QVGA)
                return DepthImageFormat.Resolution320x240Fps30;
            return DepthImageFormat.Undefined;
        }

        public static VideoFormat ToVideoFormat(this ColorImageFormat colorFormat)
        {
            // Only the three listed 640x480 color formats are recognized; all other formats,
            // including higher resolutions, map to Unknown.
            switch (colorFormat)
            {
                case ColorImageFormat.RgbResolution640x480Fps30:    return VideoFormat.BitmapRgb24;
                case ColorImageFormat.RawBayerResolution640x480Fps30: return VideoFormat.BayerRggb;
                case ColorImageFormat.YuvResolution640x480Fps15:    return VideoFormat.Yuyv;
                default: return VideoFormat.Unknown;
            }
        }
    }
}
