/*
 * Maps each supported video format to a handler that builds the surfaces, renderers, encoders and
 * image pipelines for a channel in that format. ForFormat looks the handler up in a static table
 * filled once, so every caller for a given format shares the same handler instance. Subclasses use
 * ApplyChannelSettings to copy a channel's resolution, rotation, field of view and background onto
 * a frame description.
 */
using System;
using System.Collections.Generic;
using zalleLixDepthSensorCalibration;
using cytaRia.Imaging;
using cymeRo.Base.VideoSource;

internal abstract class VideoFormatHandler
{
    public abstract cymeRo.Core.CompressionMethod[] GetCompressionMethods();
    public abstract FrameInfoBase CreateSurface(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, IDeviceInfo deviceInfo, PixelBufferPair background, bool isFastRender);
    public abstract IDeviceSession CreateRenderer(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, IDeviceInfo deviceInfo, PixelBufferPair background, bool isFastRender);
    public abstract IDeviceSession CreateJpegRenderer(ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, IDeviceInfo deviceInfo, PixelBufferPair background, int jpegQuality, IEncoderProvider encoderProvider);
    public abstract IBackgroundHolder CreateEncoding(ChannelDescriptor channel, PixelBufferPair background, string encoderSettingsString);
    public abstract IImageSource CreatePipeline(ChannelDescriptor channel, BitmapFormat bitmapFormat);

    /// <summary>
    /// Both Bayer formats use PipelineFactory with different patterns, and I420 and Yuyv share
    /// RecordingFactory with different YUV layouts. Each instance is created once and reused for
    /// every lookup of its format.
    /// </summary>
    private static readonly IDictionary<VideoFormat, VideoFormatHandler> _factories = new Dictionary<VideoFormat, VideoFormatHandler>
    {
        { VideoFormat.BayerGrbg, new PipelineFactory(BayerPattern.Grbg) },
        { VideoFormat.BayerRggb, new PipelineFactory(BayerPattern.Rggb) },
        { VideoFormat.BitmapBgr24, new BitmapFormatHandler(BitmapFormat.Bgr24) },
        { VideoFormat.BitmapRgb24, new BitmapFormatHandler(BitmapFormat.Rgb24) },
        { VideoFormat.Depth, new GrayscaleFormatHandler() },
        { VideoFormat.I420, new RecordingFactory(YuvFormat.I420) },
        { VideoFormat.Yuyv, new RecordingFactory(YuvFormat.Yuv422) },
        { VideoFormat.Jpeg, new JpegRawChannelFactory() },
    };

    public static VideoFormatHandler ForFormat(VideoFormat format)
    {
        VideoFormatHandler factory;
        // A format missing from the table fails with a NotSupportedException that names the
        // format, rather than returning null.
        if (!_factories.TryGetValue(format, out factory))
        {
            throw new NotSupportedException("Format " + format + " is not supported.");
        }
        return factory;
    }

    protected static void ApplyChannelSettings(FrameInfoBase frameInfo, ChannelDescriptor channel, IVideoSource source, VideoRotation rotation, PixelBufferPair background)
    {
        // Width and height come from the channel's resolution, not from the source, so they are
        // set even when the source is null.
        frameInfo.SetWidth(channel.Resolution.Width);
        frameInfo.SetHeight(channel.Resolution.Height);
        frameInfo.VideoRotation = rotation;
        if (source != null)
        {
            // The horizontal and vertical field of view are filled from the source; with a null
            // source they are left as they were.
            frameInfo.SetHorizontalFieldOfView(source.GetHorizontalFieldOfViewInDegrees(channel));
            frameInfo.SetVerticalFieldOfView(source.GetVerticalFieldOfViewInDegrees(channel));
        }
        frameInfo.Background = background;
    }
}
