/*
 * Supplies the depth-specific pieces for recording and replaying a depth channel, with no
 * compression as the only supported method. Every header comes from GetDepthItemHeader, which
 * copies the depth-to-color approximation from the source when the source is a depth sensor and
 * then applies the base class's common properties. Encoders and image producers are built from
 * such a header, and background subtraction gets its own depth subtractor. Asking for a JPEG
 * encoder always throws.
 */
using cymeRo.Base.VideoSource;
using ellaZa;
using ellaZa.Background;
using ellaZa.Codecs.ImageLike;
using ellaZa.Codecs.ImageLike.Color;
using ellaZa.Codecs.ImageLike.Depth;
using ellaZa.Compression;
using ellaZa.Format;
using ellaZa.Player;
using System;

namespace cymeRo.Recorder.VideoFormatDescriptors
{
	internal class DepthFormatDescriptor : VideoFormatDescriptor
	{
		public override CompressionMethod[] GetSupportedCompressions()
		{
			return new CompressionMethod[] {
				CompressionMethod.None
			};
		}
		
		public override ellaZa.Codecs.ImageLike.ImageLikeItemHeader GetDefaultItemHeader(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr,
		                                                                                   BackgroundData background, bool isBackgroundSubtracted = false)
		{
			// The returned value is the depth-specific header, typed as the base header.
			return GetDepthItemHeader(channel, source, deviceDescr, background, isBackgroundSubtracted);
		}

		private DepthItemHeader GetDepthItemHeader(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr,
		                                                                        BackgroundData background, bool isBackgroundSubtracted = false)
		{
			DepthItemHeader header = new DepthItemHeader
			{
				DepthToColorApproximation = source is IDepthSensor ? ((IDepthSensor)source).DepthToColorApproximation : null
			};

			// Runs after the depth field is set, with the same channel, source and background the
			// caller passed in.
			SetCommonHeaderProperties(header, channel, source, background);
			
			return header;
		}

		public override ellaZa.Codecs.ImageLike.IImageLikeItemEncoder CreateDefaultItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr,
		                                                                                        BackgroundData background, bool isBackgroundSubtracted = false)
		{
			DepthItemHeader header = GetDepthItemHeader(channel, source, deviceDescr, background, isBackgroundSubtracted);
			// The encoder receives the same isBackgroundSubtracted flag that was passed to the
			// header builder.
			return new DepthItemEncoder(isBackgroundSubtracted, header, deviceDescr);
		}

		public override ellaZa.Codecs.ImageLike.IImageLikeItemEncoder CreateJpegItemEncoder(ChannelDescriptor channel, IVideoSource source, IDeviceDescriptor deviceDescr,
		                                                                               BackgroundData background, int jpegQuality, IJpegCompressorFactory jpegCompressorFactory)
		{
			// Callers are expected to check GetSupportedCompressions first, which lists only None
			// for depth.
			throw new NotSupportedException("JPEG compression is not supported for DEPTH data");
		}
		
		public override IBackgroundSubtractor CreateBackgroundSubtractor(ChannelDescriptor channel, BackgroundData background)
		{
			return new DepthBackgroundSubtractor(background);
		}

		public override IImageProducer CreateImageProducer(ChannelDescriptor channel, ellaZa.BitmapFormat decompressedJpegFormat = ellaZa.BitmapFormat.Default)
		{
			// The producer's header has no source or device and an empty background, so it depends
			// only on the channel.
			DepthItemHeader header = GetDepthItemHeader(channel, null, null, BackgroundData.Empty);
			return new DepthImageProducer(header);
		}
	}
}
