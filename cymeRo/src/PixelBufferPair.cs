/*
 * Holds a pair of pixel buffers, primary and secondary, as a value type with content-based
 * equality. Equals and the operators compare both arrays with BinaryGuard.BytesEqual, and the hash
 * combines BinaryGuard.BytesHash of each. Empty has both arrays null, and IsEmpty also accepts
 * zero-length arrays.
 */
using System;

struct PixelBufferPair : IEquatable<PixelBufferPair>
{
    public readonly byte[] primary;
    public readonly byte[] secondary;

    /// <summary>
    /// Allocates two separate arrays of the same size.
    /// </summary>
    internal PixelBufferPair(int size)
    {
        primary = new byte[size];
        secondary = new byte[size];
    }

    public PixelBufferPair(byte[] color, byte[] depth)
    {
        primary = color;
        secondary = depth;
    }

    public static readonly PixelBufferPair Empty = new PixelBufferPair(null, null);

    public bool IsEmpty()
    {
        // True only when both buffers are null or zero-length; one non-empty buffer makes the pair
        // non-empty.
        return (null == primary || 0 == primary.Length) && (null == secondary || 0 == secondary.Length);
    }

    public override bool Equals(object obj)
    {
        if (null == obj)
            return false;
        if (!(obj is PixelBufferPair))
            return false;
        return Equals((PixelBufferPair)obj);
    }

    public bool Equals(PixelBufferPair other)
    {
        return BinaryGuard.BytesEqual(primary, other.primary) && BinaryGuard.BytesEqual(secondary, other.secondary);
    }

    public override int GetHashCode()
    {
        // XOR of the two hashes, so swapping primary and secondary gives the same hash.
        return BinaryGuard.BytesHash(primary) ^ BinaryGuard.BytesHash(secondary);
    }

    public static bool operator ==(PixelBufferPair left, PixelBufferPair right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(PixelBufferPair left, PixelBufferPair right)
    {
        return !left.Equals(right);
    }
}
