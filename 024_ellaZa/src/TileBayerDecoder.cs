/*
 * Decodes Bayer tile data. Layout settings come from a keyed item, and statistics come from an
 * optional byte source. In three steps, a converter first turns encoded bytes into a raw frame
 * buffer sized by the layout stride. ImageConverters.BayerFromTile then rearranges that buffer
 * into the target using width and height. The constructor runs this on both crop-region planes,
 * storing the decoded planes back into the settings.
 */
using System;
using cytaRia.Imaging;

internal sealed class TileBayerDecoder : IRawFrame, ICodec
{
    private readonly PatternSettings m_Params;
    private readonly Statistics m_Statistics;
    private readonly IBitmapConverter m_Converter;
    private readonly byte[] m_RawFrame;
    public readonly short TileFlags;

    public TileBayerDecoder(IKeyedItem h, IByteSource parser, IBitmapConverter converter)
    {
        // The converter and settings must be set before DecodeCropRegion runs, because GetFormat
        // and TransformTile depend on them.
        m_Converter = converter;
        m_Params = new PatternSettings();
        m_Params.SetBytes(h.GetBytes());
        // TransformTile fills this one reusable buffer on every call. It must exist before
        // DecodeCropRegion.
        m_RawFrame = new byte[m_Params.GetStride()];
        m_Statistics = new Statistics();
        // Statistics are deserialized only when the source has bytes; a null or empty source
        // leaves a fresh Statistics object.
        if (parser.GetBytes() != null && parser.GetBytes().Length > 0)
        {
            m_Statistics.Deserialize(parser.GetBytes());
        }
        TileFlags = h.GetKey();
        DecodeCropRegion();
    }

    public IBayerBitsMetadata GetLayout()
    {
        return m_Params;
    }

    IFrameMetadata IRawFrame.GetMetadata()
    {
        return GetLayout();
    }

    public IStatisticsSource GetStatistics()
    {
        return m_Statistics;
    }

    private void DecodeCropRegion()
    {
        // Each plane is decoded separately, and the pair replaces the one read from the settings
        // bytes.
        m_Params.SetCropRegion(new ByteArrayPair(DecodePlane(m_Params.GetCropRegion().First), DecodePlane(m_Params.GetCropRegion().Second)));
    }

    private byte[] DecodePlane(byte[] data)
    {
        // A null or empty plane yields null instead of throwing.
        if (data != null && data.Length != 0)
        {
            BitmapInfo info = new BitmapInfo()
            {
                Width = m_Params.GetWidth(),
                Height = m_Params.GetHeight(),
                Format = GetFormat()
            };

            // The expected size comes from width, height and the converter's target format.
            byte[] result = new byte[info.ImageSizeInBytes];
            // TransformTile returns the raw frame length, which is the layout stride. A mismatch
            // with the computed image size throws CorruptDataException.
            if (TransformTile(data, 0, data.Length, result) != result.Length)
            {
                throw new CorruptDataException();
            }
            return result;
        }
        return null;
    }

    public int TransformTile(byte[] source, int offset, int length, byte[] target)
    {
        BitmapInfo info;
        // The converter also outputs a BitmapInfo, which is discarded.
        m_Converter.Convert(source, offset, length, m_RawFrame, out info);
        ImageConverters.BayerFromTile(m_RawFrame, m_Params.GetWidth(), m_Params.GetHeight(), target);
        // Returns the raw buffer length, not a count of bytes written to target.
        return m_RawFrame.Length;
    }

    public BitmapFormat GetFormat()
    {
        return m_Converter.GetTargetFormat();
    }

    public bool IsCompressed()
    {
        return false;
    }

    public ByteArrayPair GetCropRegion()
    {
        return m_Params.GetCropRegion();
    }

    /// <summary>
    /// These three return the layout's width, height and stride respectively.
    /// </summary>
    public int GetStrideBytes()
    {
        return GetLayout().GetWidth();
    }

    public int GetRowCount()
    {
        return GetLayout().GetHeight();
    }

    public int GetBitDepth()
    {
        return GetLayout().GetStride();
    }
}
