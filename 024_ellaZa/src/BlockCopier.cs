/*
 * A pass-through codec: Encode and Decode both copy the input bytes unchanged to the start of
 * target and report the byte count.
 */
using System;

internal sealed class BlockCopier : ICodecTransform
{
    public int Encode(byte[] source, int offset, int length, byte[] target, int capacity)
    {
        // Returns 0 and copies nothing when target capacity is short, so 0 signals failure. For
        // example, length 10 with capacity 8 gives 0.
        if (capacity < length)
        {
            return 0;
        }
        Buffer.BlockCopy(source, offset, target, 0, length);
        return length;
    }

    public int Decode(byte[] source, int offset, int length, byte[] target, int capacity)
    {
        if (capacity < length)
        {
            return 0;
        }
        Buffer.BlockCopy(source, offset, target, 0, length);
        return length;
    }
}
