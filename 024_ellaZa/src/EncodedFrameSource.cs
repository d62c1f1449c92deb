/*
 * Builds a raw frame source from two byte inputs: the first supplies the depth calibration header
 * and a key that selects the codec, and the second supplies optional statistics. Decoding runs
 * through the chosen codec wrapped in a padded transform sized by the header's stride, and the
 * metadata accessors read their values back from the header.
 */
using ellaZa.Codecs;
using cytaRia.Imaging;

internal sealed class EncodedFrameSource : IRawFrame, ICodec
{
    private readonly DepthCalibration header;
    private readonly Statistics statistics;
    private readonly ICodecTransform codec;
    public readonly CodecTypeId CodecType;

    public EncodedFrameSource(IKeyedItem first, IByteSource second)
    {
        header = new DepthCalibration();
        header.SetPayload(first.GetBytes());

        statistics = new Statistics();
        // Null or empty statistics bytes leave the statistics object as newly constructed.
        if (second.GetBytes() != null && second.GetBytes().Length > 0)
            statistics.Deserialize(second.GetBytes());

        // Any key other than the two compressed types falls through to a plain block copy.
        CodecType = (CodecTypeId) first.GetKey();
        switch (CodecType)
        {
            case CodecTypeId.BayerSubtractedBackgroundLz4:
                codec = new Lz4Codec();
                break;
            case CodecTypeId.BayerSubtractedBackgroundLzf:
                codec = new WordBuffer();
                break;
            default:
                codec = new BlockCopier();
                break;
        }
        // Wrapping after the switch means every codec choice is padded using the header stride.
        codec = new PaddedTransform(
            codec, header.GetStride());
    }

    public IBayerFrameMetadata GetHeader()
    {
        return header;
    }

    IFrameMetadata IRawFrame.GetMetadata()
    {
        return GetHeader();
    }

    public IStatisticsSource GetStatistics()
    {
        return statistics;
    }

    public int Decode(byte[] image, int offset, int length, byte[] target)
    {
        // The whole target array is offered to the codec as output capacity.
        return codec.Decode(image, offset, length, target, target.Length);
    }

    public BitmapFormat GetBitmapFormat()
    {
        // No format is chosen here; the default value is returned.
        return default(BitmapFormat);
    }

    public bool IsCompressed()
    {
        // Only the LZ4 and LZF key types count as compressed; the block-copy fallback does not.
        return CodecType == CodecTypeId.BayerSubtractedBackgroundLzf ||
            CodecType == CodecTypeId.BayerSubtractedBackgroundLz4;
    }

    public ByteArrayPair GetDataPair()
    {
        return header.GetDataPair();
    }

    public int GetStrideBytes()
    {
        return GetHeader().GetWidth();
    }

    public int GetRowCount()
    {
        return GetHeader().GetHeight();
    }

    public int GetBitDepth()
    {
        return GetHeader().GetStride();
    }
}
