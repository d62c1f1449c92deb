using cytaRia.Imaging;
using ellaZa.Codecs;

internal sealed class CodecPipeline : IFrameStream, ICodec
{
    private readonly RawVideoFormat format;
    private readonly FrameBuffer2 frameBuffer;
    private readonly ITransformBlock transform;
    public readonly CodecTypeId CodecType;

    public CodecPipeline(ISensorCodeProvider sensor, IRawDataProvider background)
    {
        format = new RawVideoFormat();
        format.SetData(sensor.GetRawData());
        frameBuffer = new FrameBuffer2();

        // A null or empty background leaves the frame buffer without one.
        if (background.GetRawData() != null)
            if (background.GetRawData().Length != 0)
                frameBuffer.Deserialize(background.GetRawData());

        CodecType = (CodecTypeId)sensor.GetSensorCode();

        switch (CodecType)
        {
            case CodecTypeId.YuvSubtractedBackgroundLz4:
                transform = new Lz4Codec();
                break;
            case CodecTypeId.YuvSubtractedBackgroundLzf:
                transform = new LzfCodec();
                break;
            default:
                transform = new BlockCopyTransform();
                break;
        }

        // The chosen transform is always wrapped, so every codec type goes through the same
        // padding for the frame count.
        transform = new PaddedTransform(transform, format.GetFrameCount());
    }

    public IYuvSource GetSettings()
    {
        return format;
    }

    IVideoSource2 IFrameStream.GetSource()
    {
        return GetSettings();
    }

    public IFrameStatistics GetStatistics()
    {
        return frameBuffer;
    }

    public int Decode(byte[] source, int offset, int count, byte[] target)
    {
        return transform.TransformFinalBlock(source, offset, count, target, target.Length);
    }

    public BitmapFormat GetFormat()
    {
        return default;
    }

    /// <summary>
    /// Only the two background-subtracted compressed types report true; every other code falls back
    /// to a plain copy.
    /// </summary>
    public bool IsEnabled()
    {
        if (CodecType == CodecTypeId.YuvSubtractedBackgroundLzf)
            return true;

        return CodecType == CodecTypeId.YuvSubtractedBackgroundLz4;
    }

    public PixelBufferPair Background
    {
        get
        {
            return format.Background;
        }
    }

    public int GetFrameWidth()
    {
        return format.GetWidth();
    }

    public int GetFrameHeight()
    {
        return format.GetHeight();
    }

    public int GetFrameCount()
    {
        return format.GetFrameCount();
    }
}
