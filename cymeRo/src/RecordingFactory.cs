/*
 * Produces the surfaces, renderers, background holders and image pipelines for one YuvFormat,
 * which is fixed at construction. Every path except CreateEncoding first builds a fresh
 * RawVideoFormat through CreateFormat, with the host as its color format and the channel settings
 * applied. That format is then used as the surface itself, wrapped in a CodecEncoder, or fed to a
 * YUV to BGR converter. The JPEG renderer combines a surface and a pipeline, each built on its own
 * format, with an encoder from the supplied provider.
 */
using zalleLixDepthSensorCalibration;

using cytaRia.Imaging;

using cymeRo.Base.VideoSource;
using cymeRo.Core;

internal sealed class RecordingFactory : VideoFormatHandler
{
    private YuvFormat host;

    public RecordingFactory(YuvFormat host)
    {
        this.SetHost(host);
    }

    public YuvFormat Host()
    {
        return this.host;
    }

    private void SetHost(YuvFormat host)
    {
        this.host = host;
    }

    /// <summary>
    /// A new array is built on each call, so callers cannot change what later callers see.
    /// </summary>
    public override CompressionMethod[] GetCompressionMethods() =>
        new CompressionMethod[] { CompressionMethod.None, CompressionMethod.BackgroundSubtraction, CompressionMethod.Jpeg };

    public override FrameInfoBase CreateSurface(ChannelDescriptor primaryChannelDescriptor, IVideoSource primaryVideoSource, VideoRotation colorVideoRotation, IDeviceInfo deviceInfo, PixelBufferPair buffers, bool useMetadataVideoSizeOnly = false) =>
        this.CreateFormat(primaryChannelDescriptor, primaryVideoSource, colorVideoRotation, deviceInfo, buffers, useMetadataVideoSizeOnly);

    /// <summary>
    /// Each call returns a new format object, so the surface, renderer and pipeline never share
    /// one.
    /// </summary>
    private RawVideoFormat CreateFormat(ChannelDescriptor primaryChannelDescriptor, IVideoSource primaryVideoSource, VideoRotation colorVideoRotation, IDeviceInfo deviceInfo, PixelBufferPair buffers, bool useMetadataVideoSizeOnly)
    {
        RawVideoFormat format = new RawVideoFormat();
        format.SetColorFormat(this.Host());
        VideoFormatHandler.ApplyChannelSettings(format, primaryChannelDescriptor, primaryVideoSource, colorVideoRotation, buffers);
        return format;
    }

    /// <summary>
    /// The renderer builds its own format instead of reusing a surface, and passes the caller's
    /// useMetadataVideoSizeOnly on to the encoder.
    /// </summary>
    public override IDeviceSession CreateRenderer(ChannelDescriptor primaryChannelDescriptor, IVideoSource primaryVideoSource, VideoRotation colorVideoRotation, IDeviceInfo deviceInfo, PixelBufferPair buffers, bool useMetadataVideoSizeOnly = false)
    {
        RawVideoFormat format = this.CreateFormat(primaryChannelDescriptor, primaryVideoSource, colorVideoRotation, deviceInfo, buffers, useMetadataVideoSizeOnly);
        return new CodecEncoder(useMetadataVideoSizeOnly, format, deviceInfo);
    }

    public override IDeviceSession CreateJpegRenderer(ChannelDescriptor primaryChannelDescriptor, IVideoSource primaryVideoSource, VideoRotation colorVideoRotation, IDeviceInfo deviceInfo, PixelBufferPair buffers, int jpegQuality, IEncoderProvider encoderProvider)
    {
        // The JPEG renderer always builds its surface with useMetadataVideoSizeOnly set to false,
        // whatever value the caller's other paths use.
        FrameInfoBase surface = this.CreateSurface(primaryChannelDescriptor, primaryVideoSource, colorVideoRotation, deviceInfo, buffers, false);
        // The pipeline is made from the channel descriptor alone, with no video source, the
        // default rotation and empty buffers, so its format can differ from the surface built just
        // above.
        IImageSource pipeline = this.CreatePipeline(primaryChannelDescriptor, default(BitmapFormat));
        return new CompositeModuleSource(surface, jpegQuality, pipeline, encoderProvider.GetEncoder(), deviceInfo);
    }

    public override IBackgroundHolder CreateEncoding(ChannelDescriptor primaryChannelDescriptor, PixelBufferPair buffers, string name)
    {
        // The comparer gets the channel's resolution as the descriptor reports it, with no
        // rotation applied, and the buffers are passed in directly rather than through a
        // RawVideoFormat.
        return new BlockComparer(buffers, primaryChannelDescriptor.Resolution.Width, primaryChannelDescriptor.Resolution.Height, this.Host());
    }

    public override IImageSource CreatePipeline(ChannelDescriptor primaryChannelDescriptor, BitmapFormat bitmapFormat = default(BitmapFormat))
    {
        // Passes a null source and device info, the default rotation and PixelBufferPair.Empty, so
        // only the descriptor and the host format shape what the converter receives.
        RawVideoFormat format = this.CreateFormat(primaryChannelDescriptor, null, default(VideoRotation), null, PixelBufferPair.Empty, false);
        return new YuvToBgrConverter(format, this.Host());
    }
}
