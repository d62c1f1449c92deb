using System;
using System.IO;

/// <summary>
/// A start offset plus up to 256 frame sizes; a frame's offset is the start plus all sizes before
/// it.
/// </summary>
internal sealed class FrameOffsetTable : IBinaryState
{
    private const int Capacity = 256;
    private const ushort StartMarker = 25148;
    private const ushort EndMarker = 15970;

    private long startOffset;
    private int frameCount;
    private readonly int[] frameSizes = new int[Capacity];

    public FrameOffsetTable()
    {
    }

    public long GetStartOffset()
    {
        return startOffset;
    }

    public void SetStartOffset(long offset)
    {
        startOffset = offset;
    }

    public int FrameCount
    {
        get { return frameCount; }
        private set { frameCount = value; }
    }

    public bool IsFull()
    {
        return FrameCount == Capacity;
    }

    /// <summary>
    /// Throws once all 256 slots are filled.
    /// </summary>
    public void AddFrameSize(int size)
    {
        if (IsFull())
            throw new InvalidOperationException(EncryptedResourceLoader.GetString(382291546));
        var index = FrameCount;
        FrameCount = index + 1;
        frameSizes[index] = size;
    }

    public int GetFrameSize(int index)
    {
        return frameSizes[index];
    }

    /// <summary>
    /// Example: start 1000 and sizes 10, 20 give frame 0 = 1000 and frame 2 = 1030. An index above
    /// 256 throws.
    /// </summary>
    public long GetFrameOffset(int frameIndex)
    {
        long offset = GetStartOffset();
        for (int ii = 0; ii < frameIndex; ii++)
        {
            offset += frameSizes[ii];
        }
        return offset;
    }

    /// <summary>
    /// Layout: start marker, int64 start offset, int32 count, count int32 sizes, end marker.
    /// LoadState must read in the same order.
    /// </summary>
    void IBinaryState.SaveState(BinaryWriter writer)
    {
        writer.Write(StartMarker);
        writer.Write(GetStartOffset());
        writer.Write(FrameCount);
        for (int ii = 0; ii < FrameCount; ii++)
        {
            writer.Write(frameSizes[ii]);
        }
        writer.Write(EndMarker);
    }

    void IBinaryState.LoadState(BinaryReader reader)
    {
        BinaryGuard.ExpectUInt16(reader, StartMarker);
        SetStartOffset(reader.ReadInt64());
        FrameCount = reader.ReadInt32();
        // The count is checked before the loop so a corrupt value cannot run past the fixed
        // 256-slot array.
        if (FrameCount < 0 || FrameCount > Capacity)
            throw new InvalidFrameException();
        for (int ii = 0; ii < FrameCount; ii++)
        {
            frameSizes[ii] = reader.ReadInt32();
        }
        BinaryGuard.ExpectUInt16(reader, EndMarker);
    }

    public override bool Equals(object obj)
    {
        var other = obj as FrameOffsetTable;
        if (other == null)
            return false;
        if (GetStartOffset() != other.GetStartOffset() || FrameCount != other.FrameCount)
            return false;
        for (int ii = 0; ii < Capacity; ii++)
        {
            if (frameSizes[ii] != other.frameSizes[ii])
                return false;
        }
        return true;
    }

    public override int GetHashCode()
    {
        // Leaves out the sizes; tables that are equal still share start offset and count, so equal
        // tables hash alike.
        return GetStartOffset().GetHashCode() ^ FrameCount;
    }
}
