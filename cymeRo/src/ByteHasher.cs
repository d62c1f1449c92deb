/*
 * Computes a 32-bit hash of a byte array. It mixes each four-byte block into a state seeded with
 * the seed and length, folds in the one to three trailing bytes, then scrambles the result with
 * shifts and multiplies.
 */
using System;

internal static class ByteHasher
{
    private const uint Multiplier = 0x5bd1e995;

    private const int BlockSize = 4;

    public static uint ComputeHash(byte[] data, uint seed)
    {
        int remaining = data.Length;
        uint hash = seed ^ (uint)remaining;
        int offset = 0;

        while (remaining >= BlockSize)
        {
            uint block = BitConverter.ToUInt32(data, offset);
            block *= Multiplier;
            block ^= block >> 24;
            block *= Multiplier;

            hash *= Multiplier;
            hash ^= block;

            offset += BlockSize;
            remaining -= BlockSize;
        }

        // The cascading ifs act as a fall-through. With 3 leftover bytes all three branches run,
        // with 2 the last two run, and with 1 only the last runs.
        if (remaining == 3)
        {
            hash ^= (uint)data[offset + 2] << 16;
        }

        if (remaining >= 2)
        {
            hash ^= (uint)data[offset + 1] << 8;
        }

        if (remaining >= 1)
        {
            hash ^= data[offset];
            hash *= Multiplier;
        }

        hash ^= hash >> 13;
        hash *= Multiplier;
        hash ^= hash >> 15;

        return hash;
    }
}
