/*
 * Inclusive frame interval with value equality on both ends. FrameCount is end - start + 1, so
 * FromCount(5) gives [0..4] with five frames and FromCount(0) gives [0..-1] with zero. Nothing
 * checks that end is at least start - 1.
 */
using System;

public sealed class FrameRange : IEquatable<FrameRange>
{
    private readonly int start;

    private readonly int end;

    private readonly int frameCount;

    public FrameRange(int start, int end)
    {
        this.start = start;
        this.end = end;
        this.frameCount = end - start + 1;
    }

    public static FrameRange FromCount(int count)
    {
        return new FrameRange(0, count - 1);
    }

    public int GetStart()
    {
        return this.start;
    }

    public int GetEnd()
    {
        return this.end;
    }

    public int FrameCount
    {
        get
        {
            return this.frameCount;
        }
    }

    public override bool Equals(object obj)
    {
        return this.Equals(obj as FrameRange);
    }

    /// <summary>
    /// Equal only when other is non-null and both start and end match; candidate carries just the
    /// start check.
    /// </summary>
    public bool Equals(FrameRange other)
    {
        FrameRange candidate;
        if ((object)other == null)
        {
            candidate = null;
        }
        else
        {
            candidate = ((other.start == this.start) ? other : null);
        }
        return candidate != null && other.end == this.end;
    }

    public static bool operator ==(FrameRange left, FrameRange right)
    {
        return object.Equals(left, right);
    }

    public static bool operator !=(FrameRange left, FrameRange right)
    {
        return !object.Equals(left, right);
    }

    /// <summary>
    /// XOR of the two ends, so [a..b] and [b..a] hash alike, as does every range whose start equals
    /// its end (hash 0).
    /// </summary>
    public override int GetHashCode()
    {
        int startValue = this.start;
        return startValue.GetHashCode() ^ this.end.GetHashCode();
    }

    public override string ToString()
    {
        return string.Format("[{0}..{1}]", this.start, this.end);
    }
}
