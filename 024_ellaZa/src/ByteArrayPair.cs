/*
 * Holds two byte arrays and compares them by content rather than by reference. Equals, GetHashCode
 * and the == and != operators all go through SerializationExtensions.BytesEqual and BytesHash,
 * applied to each array in turn.
 */
using System;

/// <summary>
/// Пара массивов байтов.
/// </summary>
internal struct ByteArrayPair : IEquatable<ByteArrayPair>
{
    public readonly byte[] First;
    public readonly byte[] Second;

    internal ByteArrayPair(int size)
    {
        First = new byte[size];
        Second = new byte[size];
    }

    public ByteArrayPair(byte[] first, byte[] second)
    {
        First = first;
        Second = second;
    }

    /// <summary>
    /// Empty has both arrays null, but IsEmpty also counts zero-length arrays as empty.
    /// </summary>
    public static readonly ByteArrayPair Empty = new ByteArrayPair(null, null);

    /// <summary>
    /// Оба массива отсутствуют или пусты.
    /// </summary>
    public bool IsEmpty()
    {
        // Returns false once First has bytes, so the result then depends only on Second.
        if (First != null && First.Length != 0)
            return false;
        return Second == null || Second.Length == 0;
    }

    public override bool Equals(object obj)
    {
        if (obj == null || !(obj is ByteArrayPair))
            return false;
        return Equals((ByteArrayPair)obj);
    }

    public bool Equals(ByteArrayPair other)
    {
        if (!SerializationExtensions.BytesEqual(First, other.First))
            return false;
        return SerializationExtensions.BytesEqual(Second, other.Second);
    }

    public override int GetHashCode()
    {
        // XOR of the two hashes, so swapping First and Second gives the same hash.
        return SerializationExtensions.BytesHash(First) ^ SerializationExtensions.BytesHash(Second);
    }

    public static bool operator ==(ByteArrayPair left, ByteArrayPair right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(ByteArrayPair left, ByteArrayPair right)
    {
        return !left.Equals(right);
    }
}
