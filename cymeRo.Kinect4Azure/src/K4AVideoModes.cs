/*
 * Converts Azure Kinect depth modes and colour resolutions into the program's VideoMode
 * descriptions, and back again. ToVideoMode builds each mode from three parts: a depth mode as the
 * primary channel, an optional MJPG colour channel as the secondary, and the fastest frame rate
 * that depth mode supports. The reverse conversions recover the depth mode and colour resolution
 * by matching channel resolutions, and the frame rate from the stored fps. The public static
 * fields fix the set of modes offered, and All lists four of them.
 */
using System.Linq;
using System.Collections.Generic;
using K4AdotNet.Sensor;
using cymeRo.Base.VideoSource;

namespace cymeRo.Kinect4Azure
{
    internal static class K4AVideoModes
    {
        public const ImageFormat DEPTH_FORMAT = ImageFormat.Depth16;
        public const ImageFormat COLOR_FORMAT = ImageFormat.ColorMjpg;
        /// <summary>
        /// Both fields of view use 720p colour, so every mode with colour has the same secondary
        /// resolution.
        /// </summary>
        public const ColorResolution COLOR_RES_NFOV = ColorResolution.R720p;
        public const ColorResolution COLOR_RES_WFOV = ColorResolution.R720p;

        public static VideoResolution ToResolution(this DepthMode depthMode)
        {
            return new VideoResolution(DepthModes.WidthPixels(depthMode), DepthModes.HeightPixels(depthMode));
        }

        public static VideoResolution ToResolution(this ColorResolution colorResolution)
        {
            return new VideoResolution(ColorResolutions.WidthPixels(colorResolution), ColorResolutions.HeightPixels(colorResolution));
        }

        public static FrameRate ToFrameRate(this VideoMode videoMode)
        {
            // Reverses the ToNumberHz call in ToVideoMode, so the modes built here carry 30 or 15.
            return FrameRates.FromNumberHz(videoMode.FramesPerSecond);
        }

        /// <summary>
        /// HasDepth excludes modes that produce no depth image, such as Off, before resolutions are
        /// compared.
        /// </summary>
        public static DepthMode ToDepthMode(this VideoMode videoMode)
        {
            // Single throws if no depth-capable mode, or more than one, matches the primary
            // channel resolution.
            return DepthModes.All.Single(dm => DepthModes.HasDepth(dm) && dm.ToResolution() == videoMode.PrimaryChannelDescriptor.Resolution);
        }

        public static ColorResolution ToColorResolution(this VideoMode videoMode)
        {
            var secondaryChannelDescriptor = videoMode.SecondaryChannelDescriptor;
            if (secondaryChannelDescriptor != null)
            {
                // Single requires exactly one colour resolution to match the secondary channel.
                // This holds only because each resolution has distinct dimensions.
                return ColorResolutions.All.Single(cr => cr.ToResolution() == secondaryChannelDescriptor.Resolution);
            }
            return ColorResolution.Off;
        }

        public static VideoFormat ToVideoFormat(this ImageFormat imageFormat)
        {
            // Only the two formats used by the constants above are mapped, so any other image
            // format throws.
            switch (imageFormat)
            {
            case ImageFormat.Depth16:
                return VideoFormat.Depth;
            case ImageFormat.ColorMjpg:
                // MJPG frames are handed on undecoded, as JPEG.
                return VideoFormat.Jpeg;
            default:
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so these fields must stay above All, which
        /// reads them; moved below it, All would hold nulls.
        /// </summary>
        public static readonly VideoMode NarrowBinned = ToVideoMode(DepthMode.NarrowView2x2Binned, false);
        public static readonly VideoMode NarrowUnbinned = ToVideoMode(DepthMode.NarrowViewUnbinned, false);
        public static readonly VideoMode WideBinned = ToVideoMode(DepthMode.WideView2x2Binned, false);
        public static readonly VideoMode WideUnbinned = ToVideoMode(DepthMode.WideViewUnbinned, false);
        public static readonly VideoMode NarrowBinnedWithColor = ToVideoMode(DepthMode.NarrowView2x2Binned, true);
        public static readonly VideoMode NarrowUnbinnedWithColor = ToVideoMode(DepthMode.NarrowViewUnbinned, true);
        public static readonly VideoMode WideBinnedWithColor = ToVideoMode(DepthMode.WideView2x2Binned, true);
        public static readonly VideoMode WideUnbinnedWithColor = ToVideoMode(DepthMode.WideViewUnbinned, true);

        /// <summary>
        /// Only the unbinned narrow and binned wide modes are offered, each with and without
        /// colour, and colour-first within each pair.
        /// </summary>
        public static readonly IEnumerable<VideoMode> All = new[] { NarrowUnbinnedWithColor, NarrowUnbinned, WideBinnedWithColor, WideBinned };

        private static VideoMode ToVideoMode(this DepthMode depthMode, bool withColor)
        {
            // With colour off, ColorResolution.Off makes ToChannel return null, so the mode has no
            // secondary channel.
            var colorResolution = withColor ? (depthMode.IsWideView() ? COLOR_RES_WFOV : COLOR_RES_NFOV) : ColorResolution.Off;

            // Prefers 30 fps and falls back to 15 for depth modes that cannot run at 30.
            var trueRate = FrameRate.Thirty;
            if (!depthMode.IsCompatibleWith(trueRate))
            {
                trueRate = FrameRate.Fifteen;
            }
            // For example, WideViewUnbinned cannot run at 30 fps, so its modes get 15, which also
            // appears in the mode name.
            var fps = trueRate.ToNumberHz();

            string name = withColor ?
                            string.Format(Properties.Resources.ModeNameWithColorFormat, depthMode.Name(), colorResolution.Name(), fps) :
                            string.Format(Properties.Resources.ModeNameNoColorFormat, depthMode.Name(), fps);

            // Depth is always the primary channel, which is the channel ToDepthMode matches
            // against.
            return new VideoMode(fps, ToChannel(depthMode), ToChannel(colorResolution), name);
        }

        private static ChannelDescriptor ToChannel(this DepthMode depthMode)
        {
            // The depth channel is always Depth16 and is reported as VideoFormat.Depth.
            return new ChannelDescriptor(DEPTH_FORMAT.ToVideoFormat(), depthMode.ToResolution());
        }

        private static ChannelDescriptor ToChannel(this ColorResolution colorResolution)
        {
            if (colorResolution == ColorResolution.Off)
            {
                // With colour off, the secondary channel is null, which ToColorResolution maps
                // back to Off.
                return null;
            }
            return new ChannelDescriptor(COLOR_FORMAT.ToVideoFormat(), colorResolution.ToResolution());
        }

        /// <summary>
        /// Suffixes mark the non-default binning for each view: wide is binned unless suffixed, and
        /// narrow is unbinned unless suffixed.
        /// </summary>
        private static string Name(this DepthMode depthMode)
        {
            // For example, WideView2x2Binned gets the plain wide name, while WideViewUnbinned gets
            // the wide name plus the unbinned postfix.
            if (depthMode.IsWideView())
            {
                if (depthMode.IsBinned())
                {
                    return Properties.Resources.WideModeName;
                }
                else
                {
                    return Properties.Resources.WideModeName + Properties.Resources.UnbinnedModeNamePostfix;
                }
            }
            else
            {
                // NarrowViewUnbinned gets the plain narrow name, and the binned narrow mode gets
                // the binned postfix.
                if (depthMode.IsBinned())
                {
                    return Properties.Resources.NarrowModeName + Properties.Resources.BinnedModeNamePostfix;
                }
                else
                {
                    return Properties.Resources.NarrowModeName;
                }
            }
        }

        private static string Name(this ColorResolution colorResolution)
        {
            // For example, R720p formats as "1280x720".
            return string.Format("{0}x{1}", colorResolution.WidthPixels(), colorResolution.HeightPixels());
        }
    }
}
