/*
 * Holds one byte array that can be copied from another provider, saved and loaded between two
 * fixed marker values, and compared by content. The copy constructor allocates its own array, so
 * later changes to the source's bytes do not reach the new block. Equality and the hash both go
 * through BinaryGuard over the bytes alone.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal sealed class ByteBlock : IBinaryState, IRawDataProvider
{
    public ByteBlock()
    {
    }

    /// <summary>
    /// When the source has no data, rawData stays null rather than becoming an empty array.
    /// </summary>
    public ByteBlock(IRawDataProvider initializeFrom)
    {
        if (initializeFrom.GetRawData() != null)
        {
            this.SetData(new byte[initializeFrom.GetRawData().Length]);
            initializeFrom.GetRawData().CopyTo(this.GetRawData(), 0);
        }
    }

    public byte[] GetRawData()
    {
        return this.rawData;
    }

    public void SetData(byte[] rawData)
    {
        this.rawData = rawData;
    }

    void IBinaryState.SaveState(BinaryWriter bw)
    {
        bw.Write((UInt16)0x693C); // HEADER - UInt16

        BinaryGuard.WriteByteArray(bw, this.GetRawData());

        bw.Write((UInt16)0x3E69); // FOOTER - UInt16
    }

    /// <summary>
    /// The markers and their order must match those written by SaveState, so changing either method
    /// means changing both.
    /// </summary>
    void IBinaryState.LoadState(BinaryReader br)
    {
        BinaryGuard.ExpectUInt16(br, 0x693C);

        this.SetData(BinaryGuard.ReadByteArray(br));

        BinaryGuard.ExpectUInt16(br, 0x3E69);
    }

    /// <summary>
    /// Two blocks holding different arrays with the same bytes compare equal, and GetHashCode
    /// hashes the same bytes so equal blocks share a hash.
    /// </summary>
    public override bool Equals(Object obj)
    {
        if (!(obj is ByteBlock f))
        {
            return false;
        }

        return BinaryGuard.BytesEqual(this.GetRawData(), f.GetRawData());
    }

    public override Int32 GetHashCode()
    {
        return BinaryGuard.BytesHash(this.GetRawData());
    }

    /// <summary>
    /// Null after the default constructor or after copying from a provider with no data.
    /// </summary>
    private byte[] rawData;
}

internal sealed class DataPointHandler : IFrameMapper
{
    public void DrawFrame(ByteBlock block, Int32 frameIndex, Int32 frameIndexInChunk)
    {
    }

    public void Apply(ByteBlock block, IReadOnlyList<Int32> playedBackIndexes)
    {
    }

    public void Apply(ByteBlock block, Func<Int32, Int32> indexMapping, Int32 frameCount)
    {
    }
}
