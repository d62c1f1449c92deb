using zalleLixDepthSensorCalibration;
using cytaRia.Imaging;
using cymeRo.Base.VideoSource;
using cymeRo.Core;

/// <summary>
/// Builds the recording and preview pieces for an uncompressed bitmap format; the pixel format given
/// at construction goes into every frame description, background holder and pipeline it creates.
/// </summary>
internal sealed class BitmapFormatHandler : VideoFormatHandler
{
    private readonly BitmapFormat format;

    public BitmapFormatHandler(BitmapFormat format)
    {
        this.format = format;
    }

    public override CompressionMethod[] GetCompressionMethods() =>
        new[] { CompressionMethod.None, CompressionMethod.BackgroundSubtraction, CompressionMethod.Jpeg };

    public override FrameInfoBase CreateSurface(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, IDeviceInfo deviceInfo, PixelBufferPair background, bool isFastRender = false)
    {
        return CreateFrameInfo(channel, source, rotation, background);
    }

    private DepthFrameInfo CreateFrameInfo(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, PixelBufferPair background)
    {
        var frameInfo = new DepthFrameInfo();
        frameInfo.SetPixelFormat(format);
        VideoFormatHandler.ApplyChannelSettings(frameInfo, channel, source, rotation, background);
        return frameInfo;
    }

    public override IDeviceSession CreateRenderer(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, IDeviceInfo deviceInfo, PixelBufferPair background, bool isFastRender = false)
    {
        return new VideoEncoder(isFastRender, CreateFrameInfo(channel, source, rotation, background), deviceInfo);
    }

    /// <summary>
    /// Bitmaps recorded as JPEG use the plain JPEG description; the source pixel format goes to the
    /// encoder instead.
    /// </summary>
    public override IDeviceSession CreateJpegRenderer(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, IDeviceInfo deviceInfo, PixelBufferPair background, int quality, IEncoderProvider encoderProvider)
    {
        var settings = new CameraSettings2();
        settings.SetQuality(quality);
        VideoFormatHandler.ApplyChannelSettings(settings, channel, source, rotation, background);
        return new JpegFrameEncoder2(settings, format, encoderProvider.GetEncoder(), deviceInfo);
    }

    public override IBackgroundHolder CreateEncoding(ChannelDescriptor channel, PixelBufferPair background, string model)
    {
        return new FrameConverter(background, format, channel.Resolution.Width, channel.Resolution.Height);
    }

    public override IImageSource CreatePipeline(ChannelDescriptor channel, BitmapFormat bitmapFormat = default(BitmapFormat))
    {
        return new ConvertingBitmapSource(CreateFrameInfo(channel, null, default(VideoRotation), PixelBufferPair.Empty), format);
    }
}
