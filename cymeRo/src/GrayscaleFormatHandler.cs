using System;
using zalleLixDepthSensorCalibration;
using cytaRia.Imaging;
using cymeRo.Base.VideoSource;
using cymeRo.Core;

/// <summary>
/// Builds the recording and preview pieces for depth frames. JPEG is not offered for depth, and
/// asking for a JPEG renderer throws.
/// </summary>
internal sealed class GrayscaleFormatHandler : VideoFormatHandler
{
    public override CompressionMethod[] GetCompressionMethods() =>
        new[] { CompressionMethod.None, CompressionMethod.BackgroundSubtraction };

    public override FrameInfoBase CreateSurface(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, IDeviceInfo deviceInfo, PixelBufferPair background, bool isFastRender = false)
    {
        return CreateState(channel, source, rotation, background);
    }

    /// <summary>
    /// The depth-to-colour approximation and camera-space table are copied only from a depth sensor;
    /// for any other source, including null, they stay null.
    /// </summary>
    private DepthCalibrationState CreateState(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, PixelBufferPair background)
    {
        var state = new DepthCalibrationState();
        if (source is IDepthSensor depthSensor)
        {
            state.SetApproximation(depthSensor.DepthToColorApproximation);
            state.SetCameraSpaceTable(depthSensor.DepthToCameraSpaceTable);
        }
        VideoFormatHandler.ApplyChannelSettings(state, channel, source, rotation, background);
        return state;
    }

    public override IDeviceSession CreateRenderer(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, IDeviceInfo deviceInfo, PixelBufferPair background, bool isFastRender = false)
    {
        return new BackgroundFrameEncoder(isFastRender, CreateState(channel, source, rotation, background), deviceInfo);
    }

    public override IDeviceSession CreateJpegRenderer(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, IDeviceInfo deviceInfo, PixelBufferPair background, int quality, IEncoderProvider encoderProvider)
    {
        throw new NotSupportedException();
    }

    public override IBackgroundHolder CreateEncoding(ChannelDescriptor channel, PixelBufferPair background, string model)
    {
        return new CalibrationSource(background, model);
    }

    public override IImageSource CreatePipeline(ChannelDescriptor channel, BitmapFormat bitmapFormat = default(BitmapFormat))
    {
        return new ColormapSource(CreateState(channel, null, default(VideoRotation), PixelBufferPair.Empty));
    }
}
