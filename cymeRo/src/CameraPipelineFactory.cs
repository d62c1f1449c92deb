/*
 * Assembles a camera rendering pipeline for one channel. A VideoFormatHandler for the channel's
 * format supplies the image source, and only JPEG channels get an extra decode stage that turns
 * frames into Bgr32 bitmaps. An optional background image is preloaded through that same decode
 * stage or through the format handler. The panel channel is either checked against the image
 * source's pixel format or created to match it. All of these pieces are passed to a
 * CameraRenderer.
 */
using System;
using cytaRia;
using cytaRia.Imaging;
using cymeRo.Base.VideoSource;
using zalleLixSkeletonModels;
using zensaNix.VideoPanel;


internal sealed class CameraPipelineFactory : ICameraRenderingPipelineFactory<IVideoPanelChannel>
{
	/// <summary>
	/// Support means only that a handler lookup succeeds: NotSupportedException maps to false, the
	/// handler is discarded, and any other exception propagates.
	/// </summary>
	public bool SupportsChannel(RenderChannelDescriptor channel)
	{
		try
		{
			VideoFormatHandler.ForFormat(
				channel.Channel.Format);
			return true;
		}
		catch (NotSupportedException)
		{
			return false;
		}
	}

	public ICameraRenderingPipeline<IVideoPanelChannel> CreateWithoutBackground(
		RenderChannelDescriptor channel,
		IVideoPanelChannel videoPanelChannel = null)
	{
		return CreateImpl(
			channel,
			null,
			videoPanelChannel);
	}

	public ICameraRenderingPipeline<IVideoPanelChannel> CreateWithBackground(
		RenderChannelDescriptor channel,
		byte[] source,
		IVideoPanelChannel videoPanelChannel = null)
	{
		// A null or zero-length source builds no background holder, the same as
		// CreateWithoutBackground.
		return CreateImpl(
			channel,
			source,
			videoPanelChannel);
	}

	private ICameraRenderingPipeline<IVideoPanelChannel> CreateImpl(
		RenderChannelDescriptor channel,
		byte[] backgroundImage = null,
		IVideoPanelChannel videoPanelChannel = null)
	{
		// Any non-null panel that is not a BitmapVideoPanelChannel is rejected before any
		// processors are built.
		BitmapVideoPanelChannel videoPanelBitmapChannel = null;
		if (videoPanelChannel != null)
		{
			BitmapVideoPanelChannel videoPanelBitmapChannel_ = videoPanelChannel as BitmapVideoPanelChannel;
			if (videoPanelBitmapChannel_ == null)
				throw new ArgumentOutOfRangeException(nameof(videoPanelChannel), "It is only supported to create new instances of BitmapVideoPanelChannel for a camera channel");
			videoPanelBitmapChannel = videoPanelBitmapChannel_;
		}

		ICodec afterDepthFrame;
		IImageSource afterVideoFrame;
		// Must run before the pixel-format check and the background preload, because both depend
		// on the processors it creates.
		CreateAfterFrameProcessors(channel.Channel, out afterDepthFrame, out afterVideoFrame);

		if (videoPanelBitmapChannel != null)
		{
			// verify that the existing video panel channel uses the correct pixel format.
			System.Windows.Media.PixelFormat expectedPixelFormat = PixelFormatMapper.ToPixelFormat(afterVideoFrame.GetFormat());
			if (videoPanelBitmapChannel.PixelFormat != expectedPixelFormat)
				throw new ArgumentOutOfRangeException(nameof(videoPanelChannel), $"Cannot use panel channel with the required pixel format {expectedPixelFormat}");
		}

		// if there is a background image, preload it
		IBackgroundHolder backgroundImageBuffer = null;
		// A zero-length array counts as no background.
		if (backgroundImage != null && backgroundImage.Length > 0)
		{
			backgroundImageBuffer = CreateBackgroundBuffer(
				channel.Channel,
				afterDepthFrame,
				backgroundImage,
				channel.VideoSourceModelName);
		}

		// create a video panel channel if necessary
		if (videoPanelBitmapChannel == null)
			videoPanelBitmapChannel = CreateVideoPanelChannel(channel.Channel, afterVideoFrame);

		// create output conversion logic
		BitmapPanelChannelAdapter bitmapRenderer = new BitmapPanelChannelAdapter(videoPanelBitmapChannel);

		// The last argument is true only when the caller passed no panel channel, so it records
		// whether this factory created the panel.
		return new CameraRenderer(
			videoPanelBitmapChannel,
			afterVideoFrame,
			bitmapRenderer,
			afterDepthFrame,
			backgroundImageBuffer,
			videoPanelChannel == null);
	}

	private static void CreateAfterFrameProcessors(
		ChannelDescriptor channel,
		out ICodec afterDepthFrame,
		out IImageSource afterVideoFrame)
	{
		BitmapFormat outputFormat = BitmapFormat.Unknown;

		// verify that the video source can output things to visualize
		afterDepthFrame = null;
		// JPEG frames are first decoded into a Bgr32 bitmap; other formats keep Unknown and the
		// handler picks its own output format.
		if (channel.Format == VideoFormat.Jpeg)
		{
			var theAfterDepthFrame = new BitmapSourceAdapter();
			afterDepthFrame = theAfterDepthFrame;
			// outputFormat becomes the converter's Bgr32, so the handler builds a pipeline that
			// consumes decoded bitmaps rather than raw JPEG.
			outputFormat = theAfterDepthFrame.GetBitmapFormat();
		}

		// create an afterProcessVideoFrame instance
		VideoFormatHandler pipeline = VideoFormatHandler.ForFormat(channel.Format);
		afterVideoFrame = pipeline.CreatePipeline(channel, outputFormat);
	}

	private static IBackgroundHolder CreateBackgroundBuffer(
		ChannelDescriptor channelDescriptor,
		ICodec afterDepthFrame,
		byte[] backgroundImage,
		string model)
	{
		if (channelDescriptor.Format == VideoFormat.Jpeg)
		{
			// The cast holds because afterDepthFrame is always a BitmapSourceAdapter for
			// Jpeg.
			return CreateDepthBackGroundBuffer(channelDescriptor, (BitmapSourceAdapter)afterDepthFrame, backgroundImage);
		}
		else
		{
			// Non-JPEG backgrounds are not decoded here; the raw bytes fill both halves of the
			// pair and go to the handler's CreateEncoding.
			return VideoFormatHandler.ForFormat(channelDescriptor.Format)
				.CreateEncoding(
					channelDescriptor,
					new PixelBufferPair(backgroundImage, backgroundImage),
					model);
		}
	}

	private static IBackgroundHolder CreateDepthBackGroundBuffer(
		ChannelDescriptor channelDescriptor,
		BitmapSourceAdapter afterDepthFrame,
		byte[] backgroundImage)
	{
		VideoResolution depthImageResolution = channelDescriptor.Resolution;
		// The size is total pixels times bytes per pixel; e.g. a 640x480 channel with 307200
		// pixels at Bgr32's 4 bytes gives 1228800 bytes.
		byte[] backgroundImageData = new byte[depthImageResolution.TotalPixels * afterDepthFrame.GetBitmapFormat().BytesPerPixel()];
		// The whole background array is decoded from offset 0, and the returned count is ignored.
		afterDepthFrame.Decode(
			backgroundImage,
			0,
			backgroundImage.Length,
			backgroundImageData);

		// The single decoded buffer is used as both entries of the pair.
		return new FrameConverter(
			new PixelBufferPair(backgroundImageData, backgroundImageData),
			afterDepthFrame.GetBitmapFormat(),
			channelDescriptor.Resolution.Width,
			channelDescriptor.Resolution.Height);
	}

	private static BitmapVideoPanelChannel CreateVideoPanelChannel(
		ChannelDescriptor channelDescriptor,
		IImageSource afterVideoFrame)
	{
		// The pixel format comes from the same mapping as the check in CreateImpl, so a created
		// panel always passes it.
		BitmapVideoPanelChannel videoPanelBitmapChannel = new BitmapVideoPanelChannel
		{
			Name = channelDescriptor.Name,
			ImageWidth = channelDescriptor.Resolution.Width,
			ImageHeight = channelDescriptor.Resolution.Height,
			PixelFormat = PixelFormatMapper.ToPixelFormat(afterVideoFrame.GetFormat()),
		};

		return videoPanelBitmapChannel;
	}

	private sealed class BitmapSourceAdapter : ICodec
	{
		/// <summary>
		/// The converter is fixed to Bgr32, which sets the output format for every JPEG pipeline.
		/// </summary>
		private readonly BitmapConverter bitmapConverter = new BitmapConverter(BitmapFormat.Bgr32);

		public BitmapFormat GetBitmapFormat()
		{
			return bitmapConverter.GetBitmapFormat();
		}

		/// <summary>
		/// Returns Convert's result and discards the BitmapInfo it reports.
		/// </summary>
		public int Decode(byte[] depthImageBuffer, int depthImageStart, int depthImageLength, byte[] output)
		{
			return bitmapConverter.Convert(
				depthImageBuffer,
				depthImageStart,
				depthImageLength,
				output,
				out BitmapInfo info);
		}
	}
}
