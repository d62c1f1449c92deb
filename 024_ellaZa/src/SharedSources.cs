using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cytaRia.Imaging;
using ellaZa.Codecs;

/// <summary>
/// Holds an opaque byte blob with a length prefix for the codec settings. Equality and hashing
/// compare contents, not references.
/// </summary>
sealed class PayloadBlob : IBinaryPersistable
{
    /// <summary>
    /// Starts empty, so an instance that was never deserialized serializes as a zero length.
    /// </summary>
    byte[] frameversion = new byte[0];

    public PayloadBlob()
    {
    }

    #region Send
    public void Send(IBinaryPersistable destination)
    {
        object[] arguments;

        arguments = new object[2];
        arguments[0] = this;
        arguments[1] = destination;
        ResourceProvider.GetStore().Execute(ResourceProvider.GetResourceStream(), "Mm'_(]Y2%o", arguments);
    }

    public void Send(Stream destination)
    {
        object[] arguments;

        arguments = new object[2];
        arguments[0] = this;
        arguments[1] = destination;
        ResourceProvider.GetStore().Execute(ResourceProvider.GetResourceStream(), "TX)/@]Y2%o", arguments);
    }
    #endregion
    #region Deserialize
    public void Deserialize(BinaryReader source)
    {
        int length;

        length = source.ReadInt32();
        // A negative prefix can only come from a corrupt stream, and new byte[] would throw on it
        // anyway, so it is reported as corrupt data instead.
        if (length < 0) throw new CorruptDataException();
        // When the stream can seek, a length larger than the bytes left is rejected before any
        // allocation, so a damaged prefix cannot force a huge array. On a non-seekable stream, a
        // short read is caught by the check after the read.
        if (source.BaseStream.CanSeek &&
            length > source.BaseStream.Length - source.BaseStream.Position)
            throw new CorruptDataException();

        // The existing array is reused when it already has the right size, so deserializing the
        // same length again does not allocate.
        if (frameversion.Length != length)
            frameversion = new byte[length];

        // A single Read call must return exactly length bytes. A shorter read counts as corrupt
        // data, even if more bytes would arrive on a later call.
        if (source.Read(frameversion, 0, length) != length)
            throw new CorruptDataException();
    }
    #endregion
    #region Serialize
    public void Serialize(BinaryWriter destination)
    {
        // The format is a 4-byte Int32 length followed by the raw bytes, which Deserialize reads
        // back in the same order. An empty blob is written as a zero length with no bytes after
        // it.
        destination.Write(frameversion.Length);
        destination.Write(frameversion);
    }
    #endregion
    #region Equals/HashCode
    public override bool Equals(object obj)
    {
        PayloadBlob other;

        other = obj as PayloadBlob;
        if (other == null) return false;

        // The length check lets arrays of different sizes fail before the byte-by-byte comparison.
        return frameversion.Length == other.frameversion.Length &&
            ByteArrayComparer.AreEqual(frameversion, other.frameversion);
    }

    public override int GetHashCode()
    {
        int hashCode;

        // Equal contents always give equal hashes, because both the length and the byte sum depend
        // only on content. For example, bytes {1, 2, 3} give 3 ^ 6 = 5. Different arrays with the
        // same length and the same sum collide.
        hashCode = frameversion.Length;
        hashCode = hashCode ^ frameversion.Sum(a => a);
        return hashCode;
    }
    #endregion
}


sealed class EncodedFrameCodec : IRawFrame, ICodec
{
    private readonly VideoFrameFormat codecSettings;
    private readonly Statistics statistics;
    private readonly ICodecTransform codec;
    public readonly CodecTypeId codecType;

    /// <summary>
    /// Combines the encoder's frame format with optional statistics and picks a decoder from the
    /// codec id.
    /// </summary>
    public EncodedFrameCodec(IKeyedItem encoderConfig, IByteSource videoSourceSettings)
    {
        codecSettings = new VideoFrameFormat();
        codecSettings.Deserialize(encoderConfig.GetBytes());
        statistics = new Statistics();
        // Statistics are read only when the settings hold at least one byte. Otherwise the default
        // Statistics instance is kept.
        if ((videoSourceSettings.GetBytes() != null) && (videoSourceSettings.GetBytes().Length > 0))
            statistics.Deserialize(videoSourceSettings.GetBytes());

        codecType = (CodecTypeId)encoderConfig.GetCodecId();
        ICodecTransform innerCodec;
        // Only the two YuvSubtractedBackground ids get a real decompressor. Every other id falls
        // through to a plain block copy, which matches IsCompressed returning false for them.
        switch (codecType)
        {
            case CodecTypeId.YuvSubtractedBackgroundLz4:
                innerCodec = new Lz4Codec();
                break;
            case CodecTypeId.YuvSubtractedBackgroundLzf:
                innerCodec = new WordBuffer();
                break;
            default:
                innerCodec = new BlockCopier();
                break;
        }
        // Every decoder is wrapped with the stride from the frame format.
        codec = new PaddedTransform(innerCodec, codecSettings.GetStride());
    }

    public IChromaMetadata GetStateBuffer()
    {
        return codecSettings;
    }

    IFrameMetadata IRawFrame.GetMetadata()
    {
        return GetStateBuffer();
    }

    public IStatisticsSource GetStatistics()
    {
        return statistics;
    }

    public int Transform(byte[] imageBytes, int offset, int count, byte[] decompressedFrameData)
    {
        // The whole target array is offered as output capacity. The return value is whatever the
        // padded decoder reports.
        return codec.Decode(imageBytes, offset, count, decompressedFrameData, decompressedFrameData.Length);
    }

    public BitmapFormat GetBitmapFormat()
    {
        return default(BitmapFormat);
    }

    /// <summary>
    /// Must cover the same ids as the decompressing cases in the constructor. CreateResultSink uses
    /// this flag to choose between the copier and the holder.
    /// </summary>
    public bool IsCompressed()
    {
        return codecType == CodecTypeId.YuvSubtractedBackgroundLzf ||
            codecType == CodecTypeId.YuvSubtractedBackgroundLz4;
    }

    public ByteArrayPair GetBufferPair()
    {
        return codecSettings.GetBufferPair();
    }

    public int GetStrideBytes()
    {
        return codecSettings.GetWidth();
    }

    public int GetRowCount()
    {
        return codecSettings.GetHeight();
    }

    public int GetBitDepth()
    {
        return codecSettings.GetStride();
    }
}


/// <summary>
/// Maps each supported codec id to a factory that builds the frame source, bitmap converter and
/// buffer sink for that kind of stream.
/// </summary>
sealed class CodecRegistry
{
    private const BitmapFormat ConvertedFormat = (BitmapFormat)34;

    private readonly Dictionary<CodecTypeId, CodecFactory> factories;
    private readonly CodecRegistry2 codecRegistry;

    public CodecRegistry(IConverterFactory converterFactory)
    {
        codecRegistry = new CodecRegistry2(converterFactory);
        factories = new Dictionary<CodecTypeId, CodecFactory>()
        {
            { CodecTypeId.CalibratedDepthD   , CreateDepthDevice },
            { CodecTypeId.CalibratedDepthC   , CreateDepthDevice },
            { CodecTypeId.CalibratedDepthB   , CreateDepthDevice },
            { CodecTypeId.CalibratedDepthA   , CreateDepthDevice },
            { CodecTypeId.PixelFormatC       , CreatePixelFormatDevice },
            { CodecTypeId.PixelFormatB       , CreatePixelFormatDevice },
            { CodecTypeId.PixelFormatA       , CreatePixelFormatDevice },
            { CodecTypeId.BayerC             , CreateBayerDevice },
            { CodecTypeId.BayerB             , CreateBayerDevice },
            { CodecTypeId.BayerA             , CreateBayerDevice },
            { CodecTypeId.BayerPacked        , CreateBayerBitsDevice },
            { CodecTypeId.IndexedPixelFormat , CreateIndexedDevice },
            { CodecTypeId.YuvA               , CreateYuvDevice },
            { CodecTypeId.YuvC               , CreateYuvDevice },
            { CodecTypeId.YuvB               , CreateYuvDevice },
            { CodecTypeId.MonochromeA        , CreateMonochromeDevice },
            { CodecTypeId.MonochromeB        , CreateMonochromeDevice },
            { CodecTypeId.Text               , CreateTextDevice },
        };
    }

    /// <summary>
    /// An id counts as supported only if both the inner registry and this factory table accept it.
    /// </summary>
    public bool IsSupported(short codecId)
    {
        return codecRegistry.IsSupported(codecId) &&
            factories.Keys.Contains((CodecTypeId)codecId);
    }

    public ICameraDevice Create(
        int deviceId,
        int sampleId,
        IKeyedItem descriptor,
        IByteSource settings,
        bool requiresData)
    {
        CodecFactory factory;
        // An id that has no factory entry makes this method throw instead of returning null.
        if (factories.TryGetValue((CodecTypeId)descriptor.GetCodecId(), out factory))
            return factory(deviceId, sampleId, descriptor, settings, requiresData);

        throw new NotSupportedException(string.Format(Resources2.GetMessage07(), descriptor.GetCodecId()));
    }

    protected CameraStream BuildCodec(
        int deviceId,
        int sampleId,
        IKeyedItem descriptor,
        string description,
        IRawFrame frame,
        Func<ByteArrayPair, IImageCopier> makeCopier,
        Func<ByteArrayPair, IImageDataHolder> makeHolder,
        IBitmapSource bitmapSource,
        bool requiresData)
    {
        IBufferSink sink;

        sink = CreateResultSink(frame.GetBufferPair(), frame.IsCompressed(), makeCopier, makeHolder);
        return new CameraStream(
            deviceId,
            sampleId,
            descriptor.GetName(),
            descriptor.GetTitle(),
            descriptor.GetAttributes(),
            description,
            frame,
            sink,
            bitmapSource,
            requiresData);
    }

    ICameraDevice CreateDepthDevice(
        int deviceId,
        int sampleId,
        IKeyedItem descriptor,
        IByteSource settings,
        bool requiresData)
    {
        IRawFrame frame;
        PaletteImage bitmapSource;
        string description;

        // The cast assumes the inner registry returns an IRawFrame for depth ids. Any other result
        // throws InvalidCastException.
        frame = (IRawFrame)codecRegistry.Create(descriptor, settings);
        bitmapSource = new PaletteImage(frame.GetMetadata());
        description = string.Format(Resources2.GetMessage04(), descriptor.GetName());
        return BuildCodec(
            deviceId,
            sampleId,
            descriptor,
            description,
            frame,
            buffers => new TilePairHolder(buffers),
            buffers => new CalibratedDepthSource(buffers, descriptor.GetName()),
            bitmapSource,
            requiresData);
    }

    ICameraDevice CreatePixelFormatDevice(
        int deviceId,
        int sampleId,
        IKeyedItem descriptor,
        IByteSource settings,
        bool requiresData)
    {
        IRawFrame frame;
        PixelFormatAdapter bitmapSource;
        string description;

        frame = (IRawFrame)codecRegistry.Create(descriptor, settings);
        // Pixel-format frames are converted from their own bitmap format to the fixed
        // ConvertedFormat for display.
        bitmapSource = new PixelFormatAdapter(frame.GetMetadata(), frame.GetBitmapFormat(), ConvertedFormat);
        description = string.Format(Resources2.GetMessage03(), frame.GetBitmapFormat());
        return BuildCodec(
            deviceId,
            sampleId,
            descriptor,
            description,
            frame,
            buffers => new FrameInstance(buffers, frame.GetBitmapFormat()),
            buffers => new BitmapSurface(buffers, frame.GetBitmapFormat(), frame.GetStrideBytes(), frame.GetRowCount()),
            bitmapSource,
            requiresData);
    }

    ICameraDevice CreateIndexedDevice(
        int deviceId,
        int sampleId,
        IKeyedItem descriptor,
        IByteSource settings,
        bool requiresData)
    {
        IRawFrame frame;
        PixelFormatAdapter bitmapSource;
        string description;

        frame = (IRawFrame)codecRegistry.Create(descriptor, settings);
        bitmapSource = new PixelFormatAdapter(frame.GetMetadata(), frame.GetBitmapFormat(), ConvertedFormat);
        // Indexed frames must expose IOptionalIndexMetadata, because the description reads the
        // optional index from it.
        description = string.Format(Resources2.GetMessage08(), ((IOptionalIndexMetadata)frame.GetMetadata()).GetOptionalIndex());
        return BuildCodec(
            deviceId,
            sampleId,
            descriptor,
            description,
            frame,
            buffers => new FrameInstance(buffers, frame.GetBitmapFormat()),
            buffers => new BitmapSurface(buffers, frame.GetBitmapFormat(), frame.GetStrideBytes(), frame.GetRowCount()),
            bitmapSource,
            requiresData);
    }

    ICameraDevice CreateBayerBitsDevice(
        int deviceId,
        int sampleId,
        IKeyedItem descriptor,
        IByteSource settings,
        bool requiresData)
    {
        IRawFrame frame;
        IBayerBitsMetadata metadata;
        BayerPattern pattern;
        BayerFrameConverter bitmapSource;
        string description;

        frame = (IRawFrame)codecRegistry.Create(descriptor, settings);
        metadata = (IBayerBitsMetadata)frame.GetMetadata();
        pattern = metadata.GetBayerPattern();
        // Unlike CreateBayerDevice, the pattern is passed in explicitly, since it comes from the
        // packed-bits metadata.
        bitmapSource = new BayerFrameConverter(frame.GetMetadata(), pattern);
        description = string.Format(Resources2.GetMessage02(), metadata.GetBitsPerSample(), pattern);
        return BuildCodec(
            deviceId,
            sampleId,
            descriptor,
            description,
            frame,
            buffers => new ChunkReader(buffers, frame.GetStrideBytes(), frame.GetRowCount(), pattern),
            buffers => new ChunkWriter(buffers, frame.GetStrideBytes(), frame.GetRowCount(), pattern),
            bitmapSource,
            requiresData);
    }

    ICameraDevice CreateBayerDevice(
        int deviceId,
        int sampleId,
        IKeyedItem descriptor,
        IByteSource settings,
        bool requiresData)
    {
        IRawFrame frame;
        IBayerFrameMetadata metadata;
        BayerPattern pattern;
        BayerFrameConverter bitmapSource;
        string description;

        frame = (IRawFrame)codecRegistry.Create(descriptor, settings);
        metadata = (IBayerFrameMetadata)frame.GetMetadata();
        pattern = metadata.GetBayerPattern();
        bitmapSource = new BayerFrameConverter(metadata);
        description = string.Format(Resources2.GetMessage01(), pattern);
        return BuildCodec(
            deviceId,
            sampleId,
            descriptor,
            description,
            frame,
            buffers => new ChunkReader(buffers, frame.GetStrideBytes(), frame.GetRowCount(), pattern),
            buffers => new ChunkWriter(buffers, frame.GetStrideBytes(), frame.GetRowCount(), pattern),
            bitmapSource,
            requiresData);
    }

    ICameraDevice CreateYuvDevice(
        int deviceId,
        int sampleId,
        IKeyedItem descriptor,
        IByteSource settings,
        bool requiresData)
    {
        IRawFrame frame;
        IChromaMetadata metadata;
        YuvFormat chromaFormat;
        FrameConverter bitmapSource;
        string description;

        frame = (IRawFrame)codecRegistry.Create(descriptor, settings);
        metadata = (IChromaMetadata)frame.GetMetadata();
        chromaFormat = metadata.GetChromaFormat();
        bitmapSource = new FrameConverter(metadata);
        description = string.Format(Resources2.GetMessage11(), chromaFormat);
        return BuildCodec(
            deviceId,
            sampleId,
            descriptor,
            description,
            frame,
            buffers => new KeyedFrameMerger(buffers, frame.GetStrideBytes(), frame.GetRowCount(), chromaFormat),
            buffers => new FrameMatcher(buffers, frame.GetStrideBytes(), frame.GetRowCount(), chromaFormat),
            bitmapSource,
            requiresData);
    }

    protected IBufferSink CreateResultSink(
        ByteArrayPair buffers,
        bool compressed,
        Func<ByteArrayPair, IImageCopier> makeCopier,
        Func<ByteArrayPair, IImageDataHolder> makeHolder)
    {
        // An empty buffer pair gets the shared no-op sink, so submitted frames are dropped instead
        // of being passed to a copier or holder.
        if (buffers.IsEmpty())
            return NullResultSink.Empty;

        // Compressed streams send data through the copier. Uncompressed streams write raw blocks
        // through the holder.
        if (compressed)
            return new FrameSender(makeCopier(buffers));

        return new RawBlockWriter(makeHolder(buffers));
    }

    ICameraDevice CreateMonochromeDevice(
        int deviceId,
        int sampleId,
        IKeyedItem descriptor,
        IByteSource settings,
        bool requiresData)
    {
        ChunkSource source;

        // Monochrome and text streams skip BuildCodec and produce no buffer sink. They also ignore
        // requiresData.
        source = (ChunkSource)codecRegistry.Create(descriptor, settings);
        return new MonochromeCodec(
            deviceId,
            sampleId,
            descriptor.GetName(),
            descriptor.GetTitle(),
            descriptor.GetAttributes(),
            Resources2.GetMessage05(),
            source);
    }

    ICameraDevice CreateTextDevice(
        int deviceId,
        int sampleId,
        IKeyedItem descriptor,
        IByteSource settings,
        bool requiresData)
    {
        BufferedFrameSource source;
        string description;

        source = (BufferedFrameSource)codecRegistry.Create(descriptor, settings);
        description = string.Format(Resources2.GetMessage09(), descriptor.GetName());
        return new TextCodec(
            deviceId,
            sampleId,
            descriptor.GetName(),
            descriptor.GetTitle(),
            descriptor.GetAttributes(),
            description,
            source);
    }

    /// <summary>
    /// A single shared sink that discards every submitted buffer. Used when a frame has no buffers.
    /// </summary>
    private sealed class NullResultSink : IBufferSink
    {
        public static readonly NullResultSink Empty = new NullResultSink();

        public void Submit(byte[] data, bool last)
        {
        }
    }

    private delegate ICameraDevice CodecFactory(
        int deviceId,
        int sampleId,
        IKeyedItem descriptor,
        IByteSource settings,
        bool requiresData);
}
