/*
 * Turns the raw capture modes reported by a DirectShow device into VideoMode/ModeInfo pairs and
 * then reshapes that list. SelectVideoModeAndModeInfoPairs keeps one entry per frame interval and
 * size and drops unknown formats. The Add methods append synthesized QVGA or rescaled-frame-rate
 * entries, and the Remove methods filter out small or slow modes when larger or faster ones exist.
 * Each method takes and returns the pair sequence, so they can be chained. ToVideoFormat,
 * GetPriority and AvgTimePerFrameToFps hold the shared format and timing rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DirectShowLib;
using cymeRo.Base.VideoSource;

namespace cymeRo.WebCam
{
    using ModeInfo = WebCamDev.ModeInfo;

    internal static class ModeExtensions
    {
        public static IEnumerable<KeyValuePair<VideoMode, ModeInfo>> SelectVideoModeAndModeInfoPairs(
            this IEnumerable<ModeInfo> modeInfos)
        {
            // Within each group the highest-priority subtype wins, so MJPG (80) beats YUY2 (50) at
            // 640x480 and 333333. OrderByDescending is stable, so among equal priorities the
            // first-listed entry wins. A group holding only unknown subtypes picks one at priority
            // 0, and the Where step then drops the whole group.
            var pairs = modeInfos
                .GroupBy(info => new { info.AvgTimePerFrame, info.Width, info.Height })
                .ToList()
                .Select(grp => new
                {
                    info = grp.OrderByDescending(i => GetPriority(i.SubType)).First(),
                    key = grp.Key,
                })
                .Where(d => d.info.SubType.ToVideoFormat() != VideoFormat.Unknown)
                .Select(d => new KeyValuePair<VideoMode, ModeInfo>(d.info.ToVideoMode(), d.info))
                .ToList();

            return pairs;
        }

        public static IEnumerable<KeyValuePair<VideoMode, ModeInfo>> AddQvgaResolutionIfNeeded(
            this IEnumerable<KeyValuePair<VideoMode, ModeInfo>> pairs)
        {
            // Each VGA entry whose frame interval has no QVGA mode yields a QVGA copy with the
            // same format, frame rate, subtype and bit count. The existence check runs against the
            // incoming sequence, not the growing result.
            var additional = pairs
                .Where(pair =>
                    pair.Key.PrimaryChannelDescriptor.Resolution == VideoResolution.VGA
                    &&
                    !pairs.Any(p =>
                        p.Value.Width == VideoResolution.QVGA.Width
                        && p.Value.Height == VideoResolution.QVGA.Height
                        && p.Value.AvgTimePerFrame == pair.Value.AvgTimePerFrame))
                .Select(pair =>
                    new
                    {
                        mode = new VideoMode(
                            pair.Key.FramesPerSecond,
                            new ChannelDescriptor(pair.Key.PrimaryChannelDescriptor.Format, VideoResolution.QVGA)),
                        info = new ModeInfo()
                        {
                            AvgTimePerFrame = pair.Value.AvgTimePerFrame,
                            BitCount = pair.Value.BitCount,
                            FrameSizeInBytes = VideoResolution.QVGA.TotalPixels * pair.Value.BitCount,
                            Height = VideoResolution.QVGA.Height,
                            SubType = pair.Value.SubType,
                            Width = VideoResolution.QVGA.Width,
                        },
                    })
                .Select(x => new KeyValuePair<VideoMode, ModeInfo>(x.mode, x.info))
                .ToList();

            // When nothing is added, the caller gets back the same sequence instance, not a new
            // list.
            return additional.Any()
                ? pairs.Concat(additional).ToList()
                : pairs;
        }

        /// <summary>
        /// Example with dstFps 60 and srcFps 30: an entry at the resolution with 29 to 31 fps, and
        /// no entry there within 58 to 62 fps, yields a copy. A 30 fps entry with interval 333333
        /// becomes 60 fps with interval 166666. The arithmetic is integer division, so a 29 fps
        /// entry becomes 58. A srcFps or dstFps of zero throws DivideByZeroException.
        /// </summary>
        public static IEnumerable<KeyValuePair<VideoMode, ModeInfo>> AddCustomFpsForResolutionIfNeeded(
            this IEnumerable<KeyValuePair<VideoMode, ModeInfo>> pairs, VideoResolution resolution, int dstFps, int srcFps)
        {
            var additional = pairs
                .Where(pair =>
                    pair.Key.PrimaryChannelDescriptor.Resolution == resolution
                    && Math.Abs(pair.Key.FramesPerSecond - srcFps) <= 1
                    && !pairs.Any(p =>
                        p.Key.PrimaryChannelDescriptor.Resolution == resolution
                        && Math.Abs(p.Key.FramesPerSecond - dstFps) <= 2))
                .Select(pair =>
                    new
                    {
                        mode = new VideoMode(
                            pair.Key.FramesPerSecond * dstFps / srcFps,
                            new ChannelDescriptor(pair.Key.PrimaryChannelDescriptor.Format, resolution)),
                        info = new ModeInfo()
                        {
                            AvgTimePerFrame = pair.Value.AvgTimePerFrame * srcFps / dstFps,
                            BitCount = pair.Value.BitCount,
                            FrameSizeInBytes = pair.Value.FrameSizeInBytes,
                            Height = pair.Value.Height,
                            SubType = pair.Value.SubType,
                            Width = pair.Value.Width,
                        },
                    })
                .Select(x => new KeyValuePair<VideoMode, ModeInfo>(x.mode, x.info))
                .ToList();

            return additional.Any()
                ? pairs.Concat(additional).ToList()
                : pairs;
        }

        public static IEnumerable<KeyValuePair<VideoMode, ModeInfo>> RemoveLowResolutionsIfNeeded(
            this IEnumerable<KeyValuePair<VideoMode, ModeInfo>> pairs)
        {
            // Filtering only happens when some mode reaches 720p in both width and height.
            var hasHighResolution = pairs.Any(p =>
                p.Key.PrimaryChannelDescriptor.Resolution.Width >= VideoResolution.HD720.Width
                && p.Key.PrimaryChannelDescriptor.Resolution.Height >= VideoResolution.HD720.Height);

            if (hasHighResolution)
            {
                // A mode is kept if it is larger than QVGA in either dimension, or if no larger
                // mode reaches its frame rate. For example, a QVGA 60 fps mode survives when the
                // larger modes top out at 30 fps. The result is lazy, so pairs is enumerated again
                // each time it is read.
                return pairs.Where(p =>
                    p.Key.PrimaryChannelDescriptor.Resolution.Width > VideoResolution.QVGA.Width
                    || p.Key.PrimaryChannelDescriptor.Resolution.Height > VideoResolution.QVGA.Height
                    || !pairs.Any(pp => pp.Key.FramesPerSecond >= p.Key.FramesPerSecond
                                        && (pp.Key.PrimaryChannelDescriptor.Resolution.Width > VideoResolution.QVGA.Width
                                            || pp.Key.PrimaryChannelDescriptor.Resolution.Height > VideoResolution.QVGA.Height)));
            }

            return pairs;
        }

        public static IEnumerable<KeyValuePair<VideoMode, ModeInfo>> RemoveLowFpsIfNeeded(
            this IEnumerable<KeyValuePair<VideoMode, ModeInfo>> pairs)
        {
            // For example, one 60 fps mode causes every mode below 25 fps, such as 15 fps, to be
            // dropped. The result is a deferred query.
            var hasFastFrameRate = pairs.Any(p => p.Key.FramesPerSecond >= 50);
            return hasFastFrameRate
                ? pairs.Where(p => p.Key.FramesPerSecond >= 25)
                : pairs;
        }

        #region Helpers

        /// <summary>
        /// YUY2 and YUYV both map to Yuyv. Any subtype not listed returns Unknown, and callers use
        /// that to reject the mode.
        /// </summary>
        private static VideoFormat ToVideoFormat(this Guid mediaSubType)
        {
            if (mediaSubType == MediaSubType.I420)
            {
                return VideoFormat.I420;
            }

            if (mediaSubType == MediaSubType.MJPG)
            {
                return VideoFormat.Jpeg;
            }

            if (mediaSubType == MediaSubType.RGB24)
            {
                return VideoFormat.BitmapBgr24;
            }

            if (mediaSubType == MediaSubType.YUY2)
            {
                return VideoFormat.Yuyv;
            }

            if (mediaSubType == MediaSubType.YUYV)
            {
                return VideoFormat.Yuyv;
            }

            return VideoFormat.Unknown;
        }

        /// <summary>
        /// This ranking only picks the winner among modes that share a size and frame interval, and
        /// unknown formats rank lowest at 0.
        /// </summary>
        private static int GetPriority(this Guid mediaSubType)
        {
            var videoFormat = mediaSubType.ToVideoFormat();
            switch (videoFormat)
            {
                case VideoFormat.Jpeg:
                    return 80;
                case VideoFormat.I420:
                    return 60;
                case VideoFormat.Yuyv:
                    return 50;
                case VideoFormat.BitmapBgr24:
                    return 40;
                default:
                    return 0;
            }
        }

        private static VideoMode ToVideoMode(this ModeInfo modeInfo)
        {
            return new VideoMode(
                AvgTimePerFrameToFps(modeInfo.AvgTimePerFrame),
                new ChannelDescriptor(
                    modeInfo.SubType.ToVideoFormat(),
                    new VideoResolution(modeInfo.Width, modeInfo.Height)));
        }

        /// <summary>
        /// Example: 333333 gives 30.00003, which rounds to 30, and 166666 gives 60.0002, which
        /// rounds to 60. Math.Round sends exact midpoints to the even neighbour.
        /// </summary>
        private static int AvgTimePerFrameToFps(long avgTimePerFrame)
        {
            // avgTimePerFrame: in 100 ns units (see DirectX SDK Docs: SetMediaType - VIDEOINFOHEADER/AvgTimePerFrame)

            // FPS:   |1,000,000,000 nanoseconds| / |avgTimePerFrame * 100 nanoseconds|
            // Which is  10,000,000         / avgTimePerFrame
            return (int)Math.Round(1e+7 / avgTimePerFrame);
        }

        #endregion // Helpers
    }
}
