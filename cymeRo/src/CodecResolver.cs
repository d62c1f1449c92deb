/*
 * Resolves a codec type id to a factory that builds the matching ICodec. Create reads the id from
 * the item's sensor code and calls the factory with the item and data source. IsSupported answers
 * from the same table, so the two always agree. The table is fixed once the constructor finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cytaRia.Imaging;
using ellaZa.Codecs;

internal sealed class CodecResolver
{
    private readonly IReadOnlyDictionary<CodecTypeId, CodecFactory> m_Codecs;
    private readonly IConverterFactory m_ConverterFactory;

    /// <summary>
    /// BayerJpeg and Jpeg are only registered when a converter factory is given; without one they count
    /// as unsupported.
    /// </summary>
    public CodecResolver(IConverterFactory converterFactory = null)
    {
        // Several ids share one factory; the four depth ids all use CreatePipeline.
        // SoundUncompressed is built inline as a ChunkBuffer.
        var codecs = new Dictionary<CodecTypeId, CodecFactory>()
        {
            {CodecTypeId.DepthLzf, CreatePipeline},
            {CodecTypeId.DepthSubtractedBackgroundLzf, CreatePipeline},
            {CodecTypeId.DepthLz4, CreatePipeline},
            {CodecTypeId.DepthSubtractedBackgroundLz4, CreatePipeline},
            {CodecTypeId.BitmapUncompressed, CreateLayered},
            {CodecTypeId.BitmapSubtractedBackgroundLzf, CreateLayered},
            {CodecTypeId.BitmapSubtractedBackgroundLz4, CreateLayered},
            {CodecTypeId.BayerUncompressed, CreateEncodedFrameSource},
            {CodecTypeId.BayerSubtractedBackgroundLzf, CreateEncodedFrameSource},
            {CodecTypeId.BayerSubtractedBackgroundLz4, CreateEncodedFrameSource},
            {CodecTypeId.YuvUncompressed, CreateEncodedFrameCodec},
            {CodecTypeId.YuvSubtractedBackgroundLzf, CreateEncodedFrameCodec},
            {CodecTypeId.YuvSubtractedBackgroundLz4, CreateEncodedFrameCodec},
            {CodecTypeId.Skeleton, CreateBufferedSource},
            {CodecTypeId.GyroQuaternionUpsideDown, CreateChunkSource},
            {CodecTypeId.GyroQuaternion, CreateChunkSource},
            {CodecTypeId.SoundUncompressed, (item, source) => new ChunkBuffer(item, source)}
        };

        if (converterFactory != null)
        {
            // The field is set before the factories are registered. The BayerJpeg lambda and
            // CreatePixelDecoder read it when they are called, not when they are registered.
            m_ConverterFactory = converterFactory;
            // BayerJpeg always converts to Gray8, Jpeg to Bgr24.
            codecs.Add(CodecTypeId.BayerJpeg, (item, source) => new BayerJpegDecoder(item, source, m_ConverterFactory.CreateConverter(BitmapFormat.Gray8)));
            codecs.Add(CodecTypeId.Jpeg, CreatePixelDecoder);
        }
        // Stored behind a read-only interface, so no ids can be added after construction.
        m_Codecs = codecs;
    }

    public bool IsSupported(short codec)
    {
        // Any short casts to the enum; a value with no entry simply returns false.
        return m_Codecs.Keys.Contains((CodecTypeId)codec);
    }

    public ICodec Create(ISensorCodeProvider item, IRawDataProvider source)
    {
        CodecFactory func;
        if (!m_Codecs.TryGetValue((CodecTypeId)item.GetSensorCode(), out func))
        {
            // An unknown code throws NotSupportedException, with the code formatted into the
            // resource message.
            throw new NotSupportedException(string.Format(ResourceStrings3.UnsupportedSensorCodeMessage(), item.GetSensorCode()));
        }
        // Every registered factory constructs a new instance, so each call returns a fresh codec.
        return func(item, source);
    }

    private ICodec CreatePipeline(ISensorCodeProvider item, IRawDataProvider source)
    {
        return new DepthSubtractedBackgroundCodec(item, source);
    }

    private ICodec CreateLayered(ISensorCodeProvider item, IRawDataProvider source)
    {
        return new VideoCodec(item, source);
    }

    private ICodec CreateEncodedFrameSource(ISensorCodeProvider item, IRawDataProvider source)
    {
        return new BayerCodec(item, source);
    }

    private ICodec CreatePixelDecoder(ISensorCodeProvider item, IRawDataProvider source)
    {
        // m_ConverterFactory is non-null here, because Jpeg is registered only when a factory was
        // supplied.
        return new VideoBitmapFrame(item, source, m_ConverterFactory.CreateConverter(BitmapFormat.Bgr24));
    }

    private ICodec CreateEncodedFrameCodec(ISensorCodeProvider item, IRawDataProvider source)
    {
        return new CodecPipeline(item, source);
    }

    private ICodec CreateBufferedSource(ISensorCodeProvider item, IRawDataProvider source)
    {
        return new ImageCodec(item, source);
    }

    private ICodec CreateChunkSource(ISensorCodeProvider item, IRawDataProvider source)
    {
        return new CodecSource(item, source);
    }

    /// <summary>
    /// The shared signature every registered factory and lambda must match.
    /// </summary>
    private delegate ICodec CodecFactory(ISensorCodeProvider item, IRawDataProvider source);
}
