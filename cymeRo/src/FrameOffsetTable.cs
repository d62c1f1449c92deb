using System;
using System.IO;

/// <summary>
/// A start tick plus up to 256 per-frame delays; a frame's time is the start plus all delays before
/// it.
/// </summary>
internal sealed class FrameOffsetTable : IBinaryState
{
    private const int Capacity = 256;
    private const ushort StartMarker = 25148;
    private const ushort EndMarker = 15970;

    private long startTicks;
    private int frameCount;
    private readonly int[] frameDelays = new int[Capacity];

    public FrameOffsetTable()
    {
    }

    public long GetStartTicks()
    {
        return startTicks;
    }

    public void SetStartTicks(long ticks)
    {
        startTicks = ticks;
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
    public void AddFrameDelay(int delay)
    {
        if (IsFull())
            throw new InvalidOperationException(EncryptedResourceLoader.GetString(382291546));
        var index = FrameCount;
        FrameCount = index + 1;
        frameDelays[index] = delay;
    }

    public int GetFrameDelay(int index)
    {
        return frameDelays[index];
    }

    /// <summary>
    /// Example: start 1000 and delays 10, 20 give frame 0 = 1000 and frame 2 = 1030. An index above
    /// 256 throws.
    /// </summary>
    public long GetElapsedTicks(int frameIndex)
    {
        long ticks = GetStartTicks();
        for (int ii = 0; ii < frameIndex; ii++)
        {
            ticks += frameDelays[ii];
        }
        return ticks;
    }

    /// <summary>
    /// Layout: start marker, int64 start ticks, int32 count, count int32 delays, end marker.
    /// LoadState must read in the same order.
    /// </summary>
    void IBinaryState.SaveState(BinaryWriter writer)
    {
        writer.Write(StartMarker);
        writer.Write(GetStartTicks());
        writer.Write(FrameCount);
        for (int ii = 0; ii < FrameCount; ii++)
        {
            writer.Write(frameDelays[ii]);
        }
        writer.Write(EndMarker);
    }

    void IBinaryState.LoadState(BinaryReader reader)
    {
        BinaryGuard.ExpectUInt16(reader, StartMarker);
        SetStartTicks(reader.ReadInt64());
        FrameCount = reader.ReadInt32();
        // The count is checked before the loop so a corrupt value cannot run past the fixed
        // 256-slot array.
        if (FrameCount < 0 || FrameCount > Capacity)
            throw new InvalidFrameException();
        for (int ii = 0; ii < FrameCount; ii++)
        {
            frameDelays[ii] = reader.ReadInt32();
        }
        BinaryGuard.ExpectUInt16(reader, EndMarker);
    }

    public override bool Equals(object obj)
    {
        var other = obj as FrameOffsetTable;
        if (other == null)
            return false;
        if (GetStartTicks() != other.GetStartTicks() || FrameCount != other.FrameCount)
            return false;
        for (int ii = 0; ii < Capacity; ii++)
        {
            if (frameDelays[ii] != other.frameDelays[ii])
                return false;
        }
        return true;
    }

    public override int GetHashCode()
    {
        // Leaves out the delays; tables that are equal still share ticks and count, so equal
        // tables hash alike.
        return GetStartTicks().GetHashCode() ^ FrameCount;
    }
}
