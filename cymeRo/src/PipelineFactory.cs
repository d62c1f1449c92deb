/*
 * Builds the per-channel objects for a Bayer-patterned video format: frame descriptions,
 * renderers, JPEG encoders, background holders and image pipelines. The Bayer pattern given at
 * construction is attached to each of them. Surfaces, renderers and pipelines all start from a
 * DepthCalibrationData made by MakeStatSource, which copies the pattern and then applies the
 * channel settings through the base class helper. The JPEG path builds a CalibrationSettings in
 * the same order, with a quality added.
 */
using zalleLixDepthSensorCalibration;
using cytaRia.Imaging;
using cymeRo.Base.VideoSource;
using cymeRo.Core;

internal sealed class PipelineFactory : VideoFormatHandler
{
    /// <summary>
    /// Assigned only in the constructor, because the setter is private, so every object this
    /// factory creates carries the same pattern.
    /// </summary>
    private BayerPattern bayerPattern;

    public PipelineFactory(BayerPattern bayerPattern)
    {
        SetBayerPattern(bayerPattern);
    }

    public BayerPattern GetBayerPattern()
    {
        return bayerPattern;
    }

    private void SetBayerPattern(BayerPattern value)
    {
        bayerPattern = value;
    }

    public override CompressionMethod[] GetCompressionMethods() =>
        new[] {
            CompressionMethod.None,
            CompressionMethod.BackgroundSubtraction,
            CompressionMethod.Jpeg,
        };

    /// <summary>
    /// Returns the same kind of descriptor that CreateRenderer wraps, so a surface and a renderer
    /// for one channel hold identical settings.
    /// </summary>
    public override FrameInfoBase CreateSurface(ChannelDescriptor cd, IVideoSource source,
        VideoRotation rotation, IDeviceInfo device, PixelBufferPair background, bool havePost = false)
    {
        return MakeStatSource(cd, source, rotation, device, background, havePost);
    }

    private DepthCalibrationData MakeStatSource(ChannelDescriptor cd, IVideoSource source, VideoRotation rotation,
        IDeviceInfo device, PixelBufferPair background, bool havePost)
    {
        var vs = new DepthCalibrationData();
        // The pattern is copied onto each new descriptor so that it travels with the frame
        // description instead of being looked up later.
        vs.SetBayerPattern(GetBayerPattern());
        VideoFormatHandler.ApplyChannelSettings(vs, cd, source, rotation, background);
        return vs;
    }

    public override IDeviceSession CreateRenderer(ChannelDescriptor cd, IVideoSource source,
        VideoRotation rotation, IDeviceInfo device, PixelBufferPair background, bool havePost = false)
    {
        var vs = MakeStatSource(cd, source, rotation, device, background, havePost);
        // The descriptor is wrapped together with the device and the havePost flag.
        return new VideoSource2(havePost, vs, device);
    }

    public override IDeviceSession CreateJpegRenderer(ChannelDescriptor cd, IVideoSource source,
        VideoRotation rotation, IDeviceInfo device, PixelBufferPair background, int jpegQuality, IEncoderProvider encoderProvider)
    {
        var settings = new CalibrationSettings();
        // The quality is stored as given, with no range check at this point.
        settings.SetQuality(jpegQuality);
        settings.SetBayerPattern(GetBayerPattern());

        VideoFormatHandler.ApplyChannelSettings(settings, cd, source, rotation, background);
        return new BayerJpegEncoder(settings, encoderProvider.GetEncoder(), device);
    }

    public override IBackgroundHolder CreateEncoding(ChannelDescriptor cd, PixelBufferPair background,
        string fileName)
    {
        // Only the background buffers, the channel's resolution and the pattern are passed on.
        return new BackgroundFrameSource(background, cd.Resolution.Width, cd.Resolution.Height, GetBayerPattern());
    }

    /// <summary>
    /// This pipeline has no live source, rotation, device or background, so it uses only the
    /// channel descriptor and the Bayer pattern.
    /// </summary>
    public override IImageSource CreatePipeline(ChannelDescriptor cd, BitmapFormat format = default(BitmapFormat))
    {
        // Uses a null source and device, the default rotation and an empty background pair.
        var source = MakeStatSource(cd, null, default(VideoRotation), null, PixelBufferPair.Empty, false);
        return new BayerFrameConverter(source, GetBayerPattern());
    }
}
