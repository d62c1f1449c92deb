/*
 * Describes a video format whose frames are already JPEG. Only a JPEG encoder and an image
 * producer can be built for it. The default encoder and background subtraction throw
 * NotSupportedException. The image producer is the only shown producer that uses the caller's
 * decompressedJpegFormat.
 */
using System;
using cymeRo.Base.VideoSource;
using ellaZa;
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Codecs.ImageLike.Color.Bitmap;
using ellaZa.Codecs.ImageLike.Color.BayerJpeg;
using ellaZa.Codecs.ImageLike.Color.Jpeg;
using ellaZa.Compression;
using ellaZa.Format;
using ellaZa.Player;

namespace cymeRo.Recorder.VideoFormatDescriptors
{
    internal class JpegFormatDescriptor : VideoFormatDescriptor
    {
        public override CompressionMethod[] GetSupportedCompressions()
        {
            // Only no compression is offered, unlike the QuickLZ options of the bitmap and Bayer
            // formats.
            return new[] { CompressionMethod.None };
        }

        public override ImageLikeItemHeader GetDefaultItemHeader(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
        {
            return GetJpegItemHeader(channel, source, deviceDescr, background, isBackgroundSubtracted);
        }

        private JpegItemHeader GetJpegItemHeader(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
        {
            // Quality is null here, whereas the bitmap and Bayer JPEG paths record the requested
            // quality.
            var header = new JpegItemHeader { CompressionQualityFrom1To100 = null };
            SetCommonHeaderProperties(header, channel, source, background);
            return header;
        }

        public override IImageLikeItemEncoder CreateDefaultItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
        {
            // Callers must use CreateJpegItemEncoder for this format.
            throw new NotSupportedException();            
        }

        public override IImageLikeItemEncoder CreateJpegItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, int jpegQuality, IJpegCompressorFactory jpegCompressorFactory)
        {
            // jpegQuality and jpegCompressorFactory are not used: the header keeps a null quality
            // and no compressor is created.
            var header = GetJpegItemHeader(channel, source, deviceDescr, background);
            return new JpegItemEncoder(header, deviceDescr);
        }

        public override IBackgroundSubtractor CreateBackgroundSubtractor(ChannelDescriptor channel, BackgroundData background)
        {
            // The message includes the channel's format so the failing format can be identified.
            throw new NotSupportedException(string.Format("Background subtraction for video format '{0}' is not supported.", channel.Format));
        }

        public override IImageProducer CreateImageProducer(ChannelDescriptor channel, BitmapFormat decompressedJpegFormat = BitmapFormat.Unknown)
        {
            var header = GetJpegItemHeader(channel, null, null, BackgroundData.Empty);            
            // The caller's decompressedJpegFormat is passed through. If the caller omits it, the
            // producer receives BitmapFormat.Unknown.
            return new BitmapImageProducer(header, decompressedJpegFormat, BitmapFormat.Bgra32);
        }
    }
}
