/*
 * Describes a Bayer video format for one colour pattern, fixed at construction. The pattern goes
 * into every Bayer header, Bayer JPEG header and background subtractor built here. Width, height,
 * field of view and background are filled in by the base class helper. Each encoder and producer
 * gets a freshly built header, so none of them share header objects.
 */
using cymeRo.Base.VideoSource;
using ellaZa;
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Codecs.ImageLike.Color.Bayer;
using ellaZa.Codecs.ImageLike.Color.BayerJpeg;
using ellaZa.Compression;
using ellaZa.Format;
using ellaZa.Player;

namespace cymeRo.Recorder.VideoFormatDescriptors
{ 
    class BayerFormatDescriptor : VideoFormatDescriptor
    {
        public BayerFormatDescriptor(BayerPattern bayerPattern)
        {
            BayerPattern = bayerPattern; 
        }

        /// <summary>
        /// Set only in the constructor. The registry in VideoFormatDescriptor keeps one shared
        /// instance for BGGR and one for RGGB, so this must stay per-format rather than per-call.
        /// </summary>
        public BayerPattern BayerPattern { get; private set; }

        public override CompressionMethod[] GetSupportedCompressions()
        {
            // QuickLZ in either mode, or no compression.
            return new[] { CompressionMethod.QuickLzFast, CompressionMethod.QuickLzOptimal, CompressionMethod.None };
        }

        public override ImageLikeItemHeader GetDefaultItemHeader(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
        {            
            return GetBayerItemHeader(channel, source, deviceDescr, background, isBackgroundSubtracted);
        }

        /// <summary>
        /// The header carries only the pattern and the common properties; isBackgroundSubtracted
        /// goes to the encoder instead.
        /// </summary>
        private BayerItemHeader GetBayerItemHeader(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
        {
            var header = new BayerItemHeader { BayerPattern = BayerPattern };
            SetCommonHeaderProperties(header, channel, source, background);
            return header;
        }

        public override IImageLikeItemEncoder CreateDefaultItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
        {
            var header = GetBayerItemHeader(channel, source, deviceDescr, background, isBackgroundSubtracted);
            return new BayerItemEncoder(isBackgroundSubtracted, header, deviceDescr);
        }

        public override IImageLikeItemEncoder CreateJpegItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, int jpegQuality, IJpegCompressorFactory jpegCompressorFactory)
        {
            // The JPEG path builds a BayerJpegItemHeader, not the plain Bayer header, so both the
            // requested quality and the pattern are recorded.
            var header = new BayerJpegItemHeader { CompressionQualityFrom1To100 = jpegQuality, BayerPattern = BayerPattern };
            SetCommonHeaderProperties(header, channel, source, background);
            // Each encoder gets its own compressor from the factory.
            return new BayerJpegItemEncoder(header, jpegCompressorFactory.Create(), deviceDescr);
        }

        public override IBackgroundSubtractor CreateBackgroundSubtractor(ChannelDescriptor channel, BackgroundData background)
        {
            // The subtractor is sized from the channel resolution and must use the same pattern as
            // the recorded frames.
            return new BayerBackgroundSubtractor(background, channel.Resolution.Width, channel.Resolution.Height, BayerPattern);
        }

        public override IImageProducer CreateImageProducer(ChannelDescriptor channel, BitmapFormat decompressedJpegFormat = BitmapFormat.Unknown)
        {
            // With no source, the field-of-view values are not set, and the background is
            // BackgroundData.Empty; decompressedJpegFormat is ignored for Bayer data.
            var header = GetBayerItemHeader(channel, null, null, BackgroundData.Empty);
            return new BayerImageProducer(header, BayerPattern);
        }
    }
}
