/*
 * Supplies the YUV-specific pieces for recording and replaying a color channel in one fixed
 * YuvSampling, chosen at construction. Every YUV header comes from GetYuvItemHeader, which stamps
 * that sampling and then applies the base class's common properties. The default encoder, the
 * image producer and the background subtractor all use the same sampling. The JPEG path reuses
 * this class's own default header and image producer inside a JPEG encoder, so both encoding
 * routes stay consistent with playback.
 */
using cymeRo.Base.VideoSource;
using ellaZa;
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Codecs.ImageLike.Color.Yuv;
using ellaZa.Codecs.ImageLike.Depth;
using ellaZa.Compression;
using ellaZa.Format;
using ellaZa.Player;

namespace cymeRo.Recorder.VideoFormatDescriptors
{
	internal class YuvFormatDescriptor : VideoFormatDescriptor
	{
		public YuvFormatDescriptor(YuvSampling yuvSampling)
		{
			YuvSampling = yuvSampling;
		}

		/// <summary>
		/// Set once by the constructor; the private setter keeps it fixed for the descriptor's
		/// lifetime.
		/// </summary>
		public YuvSampling YuvSampling
		{
			get;
			private set;
		}

		public override CompressionMethod[] GetSupportedCompressions()
		{
			// Three methods are offered: raw, JPEG and the zalleLix420 method.
			return new CompressionMethod[] {
				CompressionMethod.None,
				CompressionMethod.Jpeg,
				CompressionMethod.zalleLix420
			};
		}
		public override ellaZa.Codecs.ImageLike.ImageLikeItemHeader GetDefaultItemHeader(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
		{
			return GetYuvItemHeader(channel, source, deviceDescr, background, isBackgroundSubtracted);
		}

		private YuvItemHeader GetYuvItemHeader(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
		{
			// The header's sampling is taken from the descriptor, not from the source or device.
			YuvItemHeader header = new YuvItemHeader
			{
				YuvSampling = YuvSampling
			};

			// Runs after the sampling is set, with the caller's channel, source and background.
			SetCommonHeaderProperties(header, channel, source, background);
			
			return header;
		}

		public override ellaZa.Codecs.ImageLike.IImageLikeItemEncoder CreateDefaultItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, bool isBackgroundSubtracted = false)
		{
			YuvItemHeader header = GetYuvItemHeader(channel, source, deviceDescr, background, isBackgroundSubtracted);
			// The encoder gets the same isBackgroundSubtracted flag that was passed to the header
			// builder.
			return new YuvItemEncoder(isBackgroundSubtracted, header, deviceDescr);
		}

		public override ellaZa.Codecs.ImageLike.IImageLikeItemEncoder CreateJpegItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr, BackgroundData background, int jpegQuality, IJpegCompressorFactory jpegCompressorFactory)
		{
			// isBackgroundSubtracted is left at its default of false for the JPEG path.
			ImageLikeItemHeader defaultHeader = GetDefaultItemHeader(channel, source, deviceDescr, background);
			IImageProducer imageProducer = CreateImageProducer(channel, BitmapFormat.Default);			
			// A new compressor is requested from the factory on each call, so each encoder holds
			// its own.
			return new JpegAfterImageProducerItemEncoder(defaultHeader, jpegQuality, imageProducer, jpegCompressorFactory.Create(), deviceDescr);
		}

		public override IBackgroundSubtractor CreateBackgroundSubtractor(ChannelDescriptor channel, BackgroundData background)
		{
			// The subtractor needs the frame width and height from the channel along with the
			// sampling.
			return new YuvBackgroundSubtractor(background, channel.Resolution.Width, channel.Resolution.Height, YuvSampling);
		}

		public override IImageProducer CreateImageProducer(ChannelDescriptor channel, ellaZa.BitmapFormat decompressedJpegFormat = ellaZa.BitmapFormat.Default)
		{
			// Built without source, device or background, so the producer's header depends only on
			// the channel and this descriptor's sampling.
			YuvItemHeader header = GetYuvItemHeader(channel, null, null, BackgroundData.Empty);
			return new YuvImageProducer(header, YuvSampling);
		}
	}
}
