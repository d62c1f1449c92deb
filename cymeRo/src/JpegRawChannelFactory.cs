/*
 * Handles the JpegRaw compression method. Each supported entry point builds a CameraSettings2
 * through CreateCameraSettings, which clears quality and applies the channel, source, rotation and
 * background. The result backs a surface, a JpegFrameEncoder2 renderer or a ConvertingBitmapSource
 * pipeline. Plain renderers and encodings throw NotSupportedException.
 */
using zalleLixDepthSensorCalibration;
using cymeRo;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using cymeRo.Core;
using cymeRo.Rendering.SharpDX;

internal sealed class JpegRawChannelFactory : VideoFormatHandler
{
	public override CompressionMethod[] GetCompressionMethods()
	{
		return new CompressionMethod[]
		{
			CompressionMethod.JpegRaw
		};
	}

	public override FrameInfoBase CreateSurface(ChannelDescriptor channel, IVideoSource source, VideoRotation sourceRotation, IDeviceInfo deviceInfo, PixelBufferPair background, bool useAlpha = false)
	{
		return this.CreateCameraSettings(channel, source, sourceRotation, deviceInfo, background, useAlpha);
	}

	private CameraSettings2 CreateCameraSettings(ChannelDescriptor channel, IVideoSource source, VideoRotation sourceRotation, IDeviceInfo deviceInfo, PixelBufferPair background, bool useAlpha)
	{
		CameraSettings2 settings = new CameraSettings2();
		settings.SetQuality(null);
		VideoFormatHandler.ApplyChannelSettings(settings, channel, source, sourceRotation, background);
		return settings;
	}

	/// <summary>
	/// Plain renderers are not supported for this format; use CreateJpegRenderer instead.
	/// </summary>
	public override IDeviceSession CreateRenderer(ChannelDescriptor channel, IVideoSource source, VideoRotation sourceRotation, IDeviceInfo deviceInfo, PixelBufferPair background, bool useAlpha = false)
	{
		throw new System.NotSupportedException();
	}

	/// <summary>
	/// compressionQuality and encoderProvider are ignored, since the frames are already JPEG.
	/// </summary>
	public override IDeviceSession CreateJpegRenderer(ChannelDescriptor channel, IVideoSource source, VideoRotation sourceRotation, IDeviceInfo deviceInfo, PixelBufferPair background, int compressionQuality, IEncoderProvider encoderProvider)
	{
		// Settings are built without alpha, and deviceInfo is also handed to the encoder.
		return new JpegFrameEncoder2(this.CreateCameraSettings(channel, source, sourceRotation, deviceInfo, background, false), deviceInfo);
	}

	public override IBackgroundHolder CreateEncoding(ChannelDescriptor channel, PixelBufferPair background, string path)
	{
		// The exception message is formatted with the channel's Format.
		throw new System.NotSupportedException(string.Format(EncryptedResourceLoader.GetString(382325121), channel.Format));
	}

	public override IImageSource CreatePipeline(ChannelDescriptor channel, cytaRia.Imaging.BitmapFormat targetFormat = cytaRia.Imaging.BitmapFormat.Unknown)
	{
		// Builds settings from the channel alone, with no source, no rotation, no device and an
		// empty background. ConvertingBitmapSource receives targetFormat, which defaults to
		// Unknown, along with Bgr32.
		return new ConvertingBitmapSource(this.CreateCameraSettings(channel, null, VideoRotation.None, null, PixelBufferPair.Empty, false), targetFormat, cytaRia.Imaging.BitmapFormat.Bgr32);
	}
}
