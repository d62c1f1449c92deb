/*
 * Maps each supported video format to one shared descriptor and defines what each descriptor must
 * build. This covers supported compressions, item headers, default and JPEG encoders, background
 * subtractors and image producers. Callers get a descriptor through GetBy and then call its
 * factory methods. Subclasses share SetCommonHeaderProperties so every header gets the same size,
 * field-of-view and background handling.
 */
using System;
using System.Collections.Generic;
using cymeRo.Base.VideoSource;
using ellaZa;
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Compression;
using ellaZa.Format;
using ellaZa.Player;

namespace cymeRo.Recorder.VideoFormatDescriptors
{
    abstract class VideoFormatDescriptor
    {
        /// <summary>
        /// Built once when the type is initialised and shared by all callers, so descriptors must
        /// not hold per-call state. A format that is not listed here cannot be recorded or played
        /// through these descriptors.
        /// </summary>
        private static readonly IDictionary<VideoFormat, VideoFormatDescriptor> descriptorsMap = new Dictionary<VideoFormat, VideoFormatDescriptor>
        {
            {VideoFormat.BayerBGGR, new BayerFormatDescriptor(ellaZa.Codecs.ImageLike.Color.Bayer.BayerPattern.BGGR)},
            {VideoFormat.BayerRGGB, new BayerFormatDescriptor(ellaZa.Codecs.ImageLike.Color.Bayer.BayerPattern.RGGB)},                
            
            {VideoFormat.Bmp16BitDepth, new BitmapFormatDescriptor(BitmapFormat.Gray16) },            
            {VideoFormat.BmpBgr24, new BitmapFormatDescriptor(BitmapFormat.Bgr24) },                  

            {VideoFormat.Depth16BitDepth, new DepthFormatDescriptor()},

            {VideoFormat.YUV444, new YuvFormatDescriptor(ellaZa.Codecs.ImageLike.Color.Yuv.YuvSampling.YUV444)},
            {VideoFormat.YUV422, new YuvFormatDescriptor(ellaZa.Codecs.ImageLike.Color.Yuv.YuvSampling.YUV422)},
            {VideoFormat.Jpeg, new JpegFormatDescriptor()},
        };

        public static VideoFormatDescriptor GetBy(VideoFormat format)
        {
            VideoFormatDescriptor result;
            // Any format not in the map, for example one added to VideoFormat later, ends here
            // with NotSupportedException naming the format.
            if (!descriptorsMap.TryGetValue(format, out result))
            {
                throw new NotSupportedException("Video format " + format + " is not supported here");
            }

            return result;
        }
                         
        public abstract CompressionMethod[] GetSupportedCompressions();

        public abstract ImageLikeItemHeader GetDefaultItemHeader(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false);

        /// <summary>
        /// Writes the fields every header type shares; subclasses set their own format-specific
        /// fields before calling it.
        /// </summary>
        protected static void SetCommonHeaderProperties(ImageLikeItemHeader header, ChannelDescriptor channel, IVideoSource source, BackgroundData background)
        {
            header.Width = channel.Resolution.Width;
            header.Height = channel.Resolution.Height;

            // Field of view is copied only when a source is given. Image producers pass null, so
            // their headers keep the header type's defaults.
            if (source != null)
            {
                header.HorizontalFovInDegrees = source.GetHorizontalFieldOfViewInDegrees(channel);
                header.VerticalFovInDegrees = source.GetVerticalFieldOfViewInDegrees(channel);
            }

            // The background is always assigned, even when it is BackgroundData.Empty.
            header.Background = background;
        }        

        public abstract IImageLikeItemEncoder CreateDefaultItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false);

        public abstract IImageLikeItemEncoder CreateJpegItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, int jpegQuality, IJpegCompressorFactory jpegCompressorFactory);

        public abstract IBackgroundSubtractor CreateBackgroundSubtractor(ChannelDescriptor channel, BackgroundData background);

        /// <summary>
        /// Of the shown descriptors, only the JPEG one reads decompressedJpegFormat.
        /// </summary>
        public abstract IImageProducer CreateImageProducer(ChannelDescriptor channel, BitmapFormat decompressedJpegFormat = BitmapFormat.Unknown);
    }
}
