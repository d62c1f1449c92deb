/*
 * Packs timestamped image records behind a fixed 40-byte header in one preallocated buffer. The
 * packed bytes are handed out either as a raw copy or through a codec, after which appending
 * restarts right after the header. TryWriteRecord appends records, WriteHeader can run at any time
 * without moving the append position, and each CopyTo takes everything up to that position.
 * BayerCodec builds a background model and statistics from two providers and picks its decode
 * transform from the sensor code.
 */
using System;

sealed class FrameWriter
{
    public readonly int FrameWidth;
    public readonly int FrameHeight;

    public static readonly int HeaderLength = 40;

    readonly int frameSize;

    readonly byte[] data;
    readonly System.IO.MemoryStream ms;
    readonly System.IO.BinaryWriter writer;

    public FrameWriter(int width, int height)
    {
        FrameWidth = width;
        FrameHeight = height;

        // Per-record allowance: 12 bytes for the 8-byte tick count and 4-byte length that precede
        // the data, plus width bytes.
        frameSize = GetBlockSize(width);

        // Calculate buffer size
        int bufferSize = ComputeBufferSize(width, height);
        data = new byte[bufferSize];

        ms = new System.IO.MemoryStream(data);
        writer = new System.IO.BinaryWriter(ms);

        Reset();
    }

    public static int ComputeBufferSize(int width, int height)
    {
        // Room for 5·height records: width 640 and height 480 give 40 + 652·2400 = 1,564,840
        // bytes.
        return HeaderLength + GetBlockSize(width) * height * 5;
    }

    static int GetBlockSize(int width)
    {
        return 12 + width;
    }

    /// <summary>
    /// Gets storage size.
    /// </summary>
    public int GetCapacity()
    {
        return data.Length;
    }

    public bool TryWriteRecord(TimeSpan timestamp, byte[] bgrData, int offset, int dataSize)
    {
        // The check reserves one block of 12 + width bytes; when that no longer fits, the record
        // is refused and nothing is written.
        if (ms.Position + frameSize > data.Length)
            return false;

        writer.Write(timestamp.Ticks);
        writer.Write(dataSize);
        writer.Write(bgrData, offset, dataSize);

        return true;
    }

    public void WriteHeader(zalleLixMath.Quaternion gravity, TimeSpan timestamp)
    {
        // The header is written in place at offset 0 and the append position is restored, so this
        // works before or after records are added.
        long savedPosition = ms.Position;
        ms.Position = 0;

        writer.Write(gravity.W);
        writer.Write(gravity.X);
        writer.Write(gravity.Y);
        writer.Write(gravity.Z);
        writer.Write(timestamp.Ticks);

        ms.Position = savedPosition;
    }

    public int CopyTo(byte[] result, int offset)
    {
        int size = (int)ms.Position;

        // Copies the header and records together; result must have room for size bytes from
        // offset.
        Buffer.BlockCopy(data, 0, result, offset, size);

        // After a copy the next record lands right after the header; the old header bytes stay
        // until they are rewritten.
        Reset();

        return size;
    }

    public int CopyTo(GyroQuaternionCodec codec, byte[] lz4TempBuffer)
    {
        int size = (int)ms.Position;

        int sizeCompressed = codec.ReadFrameData(data, size, lz4TempBuffer);

        Reset();

        return sizeCompressed;
    }

    private void Reset()
    {
        ms.Position = HeaderLength;
    }
}

sealed class BayerCodec : IFrameStream, ICodec
{
    readonly DepthCalibrationData backgroundData;
    readonly FrameBuffer2 statistics;
    readonly ITransformBlock transform;

    public readonly ellaZa.Codecs.CodecTypeId CodecType;

    public BayerCodec(ISensorCodeProvider backgroundSource, IRawDataProvider statisticsSource)
    {
        backgroundData = new DepthCalibrationData();
        backgroundData.SetData(backgroundSource.GetRawData());

        statistics = new FrameBuffer2();

        // Statistics are read only when the provider returns a non-empty array; otherwise the
        // FrameBuffer2 stays as constructed.
        if (statisticsSource.GetRawData() != null && statisticsSource.GetRawData().Length != 0)
            statistics.Deserialize(statisticsSource.GetRawData());

        CodecType = (ellaZa.Codecs.CodecTypeId)backgroundSource.GetSensorCode();

        // The two subtracted-background types get a decompressor, and every other code falls back
        // to a plain block copy.
        switch (CodecType)
        {
            case ellaZa.Codecs.CodecTypeId.BayerSubtractedBackgroundLz4:
                transform = new Lz4Codec();
                break;
            case ellaZa.Codecs.CodecTypeId.BayerSubtractedBackgroundLzf:
                transform = new LzfCodec();
                break;
            default:
                transform = new BlockCopyTransform();
                break;
        }

        // Every transform, the copy included, is wrapped with the background frame count.
        transform = new PaddedTransform(transform, backgroundData.GetFrameCount());
    }

    public IRotatedVideoSource GetBackgroundModel()
    {
        return backgroundData;
    }

    IVideoSource2 IFrameStream.GetSource()
    {
        return GetBackgroundModel();
    }

    public IFrameStatistics GetStatistics()
    {
        return statistics;
    }

    public int Decode(byte[] data, int allocated, int disposition, byte[] dest)
    {
        // The full length of dest is offered as the output capacity.
        return transform.TransformFinalBlock(data, allocated, disposition, dest, dest.Length);
    }

    public cytaRia.Imaging.BitmapFormat GetFormat()
    {
        return default(cytaRia.Imaging.BitmapFormat);
    }

    public bool IsEnabled()
    {
        // Only the two compressed types count as enabled, though other codes still decode through
        // the copy transform.
        return CodecType == ellaZa.Codecs.CodecTypeId.BayerSubtractedBackgroundLzf
            || CodecType == ellaZa.Codecs.CodecTypeId.BayerSubtractedBackgroundLz4;
    }

    public PixelBufferPair Background
    {
        get { return backgroundData.Background; }
    }

    public int GetFrameWidth()
    {
        return GetBackgroundModel().GetWidth();
    }

    public int GetFrameHeight()
    {
        return GetBackgroundModel().GetHeight();
    }

    public int GetFrameCount()
    {
        return GetBackgroundModel().GetFrameCount();
    }
}
