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
    /// BmC and BmCRgb are only registered when a converter factory is given; without one they count
    /// as unsupported.
    /// </summary>
    public CodecResolver(IConverterFactory converterFactory = null)
    {
        var codecs = new Dictionary<CodecTypeId, CodecFactory>()
        {
            {CodecTypeId.IR4X, CreatePipeline},
            {CodecTypeId.IR4W, CreatePipeline},
            {CodecTypeId.IR4, CreatePipeline},
            {CodecTypeId.IR3, CreatePipeline},
            {CodecTypeId.IR3X, CreateLayered},
            {CodecTypeId.IR3W, CreateLayered},
            {CodecTypeId.IR3L, CreateLayered},
            {CodecTypeId.RGB1, CreateEncodedFrameSource},
            {CodecTypeId.RGB1G, CreateEncodedFrameSource},
            {CodecTypeId.RGB16, CreateEncodedFrameSource},
            {CodecTypeId.Mostl, CreateEncodedFrameCodec},
            {CodecTypeId.Mostr, CreateEncodedFrameCodec},
            {CodecTypeId.Most, CreateEncodedFrameCodec},
            {CodecTypeId.Pers, CreateBufferedSource},
            {CodecTypeId.DA0, CreateChunkSource},
            {CodecTypeId.DA8, CreateChunkSource},
            {CodecTypeId.Segment, (item, source) => new SegmentRecord(item, source)}
        };

        if (converterFactory != null)
        {
            m_ConverterFactory = converterFactory;
            // BmC always converts to GRAY8, BmCRgb to BGR24.
            codecs.Add(CodecTypeId.BmC, (item, source) => new TileBayerDecoder(item, source, m_ConverterFactory.CreateConverter(BitmapFormat.GRAY8)));
            codecs.Add(CodecTypeId.BmCRgb, CreatePixelDecoder);
        }
        m_Codecs = codecs;
    }

    /// <summary>
    /// Casts the raw key, so any short value is accepted and simply not found.
    /// </summary>
    public bool IsSupported(short codec)
    {
        return m_Codecs.Keys.Contains((CodecTypeId)codec);
    }

    public ICodec Create(IKeyedItem item, IByteSource source)
    {
        CodecFactory func;
        // Unknown codec ids throw NotSupportedException with the key in the message rather than
        // returning null.
        if (!m_Codecs.TryGetValue((CodecTypeId)item.GetKey(), out func))
        {
            throw new NotSupportedException(string.Format(Resources2.GetMessage07(), item.GetKey()));
        }
        return func(item, source);
    }

    private ICodec CreatePipeline(IKeyedItem item, IByteSource source)
    {
        return new CodecPipeline(item, source);
    }

    private ICodec CreateLayered(IKeyedItem item, IByteSource source)
    {
        return new LayeredCodec(item, source);
    }

    private ICodec CreateEncodedFrameSource(IKeyedItem item, IByteSource source)
    {
        return new EncodedFrameSource(item, source);
    }

    private ICodec CreatePixelDecoder(IKeyedItem item, IByteSource source)
    {
        return new PixelDecoder(item, source, m_ConverterFactory.CreateConverter(BitmapFormat.BGR24));
    }

    private ICodec CreateEncodedFrameCodec(IKeyedItem item, IByteSource source)
    {
        return new EncodedFrameCodec(item, source);
    }

    private ICodec CreateBufferedSource(IKeyedItem item, IByteSource source)
    {
        return new BufferedFrameSource(item, source);
    }

    private ICodec CreateChunkSource(IKeyedItem item, IByteSource source)
    {
        return new ChunkSource(item, source);
    }

    /// <summary>
    /// Every factory takes the item and its byte source and returns a new codec each call.
    /// </summary>
    private delegate ICodec CodecFactory(IKeyedItem item, IByteSource source);
}
