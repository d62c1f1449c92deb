/*
 * Describes an uncompressed bitmap video format for one pixel layout, fixed at construction.
 * Bitmap headers, background subtractors and image producers are all given that layout. The JPEG
 * encoder path uses a generic JpegItemHeader that does not record the layout, so the layout is
 * passed to the encoder directly. Common header fields come from the base class helper.
 */
using cymeRo.Base.VideoSource;
using ellaZa;
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Codecs.ImageLike.Color.Bitmap;
using ellaZa.Compression;
using ellaZa.Format;
using ellaZa.Player;
using ellaZa.Codecs.ImageLike.Color.Jpeg;

namespace cymeRo.Recorder.VideoFormatDescriptors
{
    class BitmapFormatDescriptor : VideoFormatDescriptor
    {
        public BitmapFormatDescriptor(BitmapFormat bitmapFormat)
        {
            BitmapFormat = bitmapFormat;            
        }

        /// <summary>
        /// The registry maps Bmp16BitDepth to Gray16 and BmpBgr24 to Bgr24.
        /// </summary>
        public BitmapFormat BitmapFormat { get; private set; }

        public override CompressionMethod[] GetSupportedCompressions()
        {
            // Same choices as Bayer: QuickLZ in either mode, or none.
            return new[] { CompressionMethod.QuickLzFast, CompressionMethod.QuickLzOptimal, CompressionMethod.None };
        }

        public override ImageLikeItemHeader GetDefaultItemHeader(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
        {
            return GetBitmapItemHeader(channel, source, deviceDescr, background, isBackgroundSubtracted);
        }

        /// <summary>
        /// isBackgroundSubtracted does not reach the header; only the layout and the common
        /// properties are stored.
        /// </summary>
        private BitmapItemHeader GetBitmapItemHeader(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
        {
            var header = new BitmapItemHeader { BitmapFormat = BitmapFormat };
            SetCommonHeaderProperties(header, channel, source, background);
            return header;
        }

        public override IImageLikeItemEncoder CreateDefaultItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
        {
            var header = GetBitmapItemHeader(channel, source, deviceDescr, background, isBackgroundSubtracted);
            return new BitmapItemEncoder(isBackgroundSubtracted, header, deviceDescr);
        }

        public override IImageLikeItemEncoder CreateJpegItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, int jpegQuality, IJpegCompressorFactory jpegCompressorFactory)
        {
            // Unlike the Bayer JPEG header, this one has no field for the source layout.
            var header = new JpegItemHeader { CompressionQualityFrom1To100 = jpegQuality };
            SetCommonHeaderProperties(header, channel, source, background);
            // The source layout goes to the encoder here, because the header above cannot carry
            // it.
            return new JpegItemEncoder(header, BitmapFormat, jpegCompressorFactory.Create(), deviceDescr);
        }

        public override IBackgroundSubtractor CreateBackgroundSubtractor(ChannelDescriptor channel, BackgroundData background)
        {
            // The argument order differs from the Bayer subtractor: the format comes before the
            // width and height.
            return new BitmapBackgroundSubtractor(background, BitmapFormat, channel.Resolution.Width, channel.Resolution.Height);
        }

        public override IImageProducer CreateImageProducer(ChannelDescriptor channel, BitmapFormat decompressedJpegFormat = BitmapFormat.Unknown)
        {
            var header = GetBitmapItemHeader(channel, null, null, BackgroundData.Empty);
            // The producer gets this descriptor's layout and Bgra32, whatever
            // decompressedJpegFormat holds.
            return new BitmapImageProducer(header, BitmapFormat, BitmapFormat.Bgra32);
        }
    }
}
