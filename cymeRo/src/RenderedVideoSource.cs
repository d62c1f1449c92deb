/*
 * Wraps a frame stream so that it describes itself through a copy of the source's description
 * carrying a replacement background, and can run a background processor over each decoded frame.
 * The constructor picks a FrameInfoBase subtype that matches an interface of the source's video
 * source. It copies the source description into it and then overrides Background. Width, height,
 * frame count and background come from that copy, while format, statistics and decoding go to the
 * wrapped stream.
 */
using System;

using cytaRia.Imaging;

internal sealed class RenderedVideoSource : IFrameStream, ICodec
{
    private readonly IFrameStream source;
    private readonly PixelBufferPair background;
    private readonly FrameInfoBase frameInfo;
    private readonly IBackgroundProcessor backgroundProcessor;

    public RenderedVideoSource(IFrameStream source, PixelBufferPair background, IBackgroundProcessor backgroundProcessor)
    {
        this.source = source;
        this.background = background;
        frameInfo = CreateFrameInfo(source.GetSource());
        frameInfo.CopyFrom(source.GetSource());
        frameInfo.Background = background;
        // When the wrapped stream is disabled, the processor field stays null and Decode passes
        // frames through untouched.
        if (source.IsEnabled())
        {
            this.backgroundProcessor = backgroundProcessor;
        }
    }

    /// <summary>
    /// The first matching interface wins, so a source implementing several of them gets the type of
    /// the earliest check. A source matching none throws NotSupportedException naming its runtime
    /// type.
    /// </summary>
    private static FrameInfoBase CreateFrameInfo(IVideoSource2 videoSource)
    {
        if (videoSource is ICalibrationSource)
            return new DepthCalibrationState();
        if (videoSource is IRotatedVideoSource)
            return new DepthCalibrationData();
        if (videoSource is IRotationSource)
            return new CalibrationSettings();
        if (videoSource is IOptionalCountSource)
            return new CameraSettings2();
        if (videoSource is IBitmapFormatProvider)
            return new DepthFrameInfo();
        if (videoSource is IYuvSource)
            return new RawVideoFormat();

        throw new NotSupportedException(EncryptedResourceLoader.GetString(382307926) + videoSource.GetType().Name + EncryptedResourceLoader.GetString(382307939));
    }

    public BitmapFormat GetFormat()
    {
        return source.GetFormat();
    }

    /// <summary>
    /// Because this always returns false, another RenderedVideoSource wrapped around this one never
    /// keeps its processor.
    /// </summary>
    public bool IsEnabled()
    {
        return false;
    }

    /// <summary>
    /// This returns the background given to the constructor, stored in frameInfo, not the wrapped
    /// source's background.
    /// </summary>
    public PixelBufferPair Background => GetSource().Background;

    public int GetFrameWidth()
    {
        return GetSource().GetWidth();
    }

    public int GetFrameHeight()
    {
        return GetSource().GetHeight();
    }

    public int GetFrameCount()
    {
        return GetSource().GetFrameCount();
    }

    public IVideoSource2 GetSource()
    {
        return frameInfo;
    }

    public IFrameStatistics GetStatistics()
    {
        return source.GetStatistics();
    }

    public int Decode(byte[] buffer, int offset, int length, byte[] output)
    {
        int result = source.Decode(buffer, offset, length, output);
        // The processor rewrites the decoded output in place, using the same array as both input
        // and output. The wrapped stream's return value is passed back unchanged.
        var processor = backgroundProcessor;
        if (processor != null)
        {
            processor.ProcessBackground(output, output);
        }
        return result;
    }
}
