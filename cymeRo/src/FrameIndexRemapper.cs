/*
 * Rewrites the per-frame luminance array stored in a ByteBlock so its slots follow a new frame
 * order. Each public entry wraps its mapping (a contiguous range, an index list or a caller
 * function) in a function that returns -1 outside 0 to count-1. Remap then deserializes the block
 * into FrameBuffer2, rebuilds the array and serializes it back. Blocks with null or empty data are
 * left untouched.
 */
using System;
using System.Collections.Generic;

internal sealed class FrameIndexRemapper : IFrameMapper
{
    public void DrawFrame(ByteBlock block, int start, int end)
    {
        // End is exclusive: output slot i reads source frame start + i. For example, start 10 and
        // end 14 give four slots reading frames 10 to 13.
        this.Remap(block, (int index) => MapRange(index, start, end), end - start);
    }

    private static int MapRange(int index, int start, int end)
    {
        return (index >= 0 && index < end - start) ? (start + index) : -1;
    }

    public void Apply(ByteBlock block, IReadOnlyList<int> indices)
    {
        // A null list gives count 0, so the rebuilt array is empty.
        this.Remap(block, (int index) => MapIndex(index, indices), (indices != null) ? indices.Count : 0);
    }

    private static int MapIndex(int index, IReadOnlyList<int> indices)
    {
        return (indices != null && index >= 0 && index < indices.Count) ? indices[index] : -1;
    }

    public void Apply(ByteBlock block, Func<int, int> map, int count)
    {
        this.Remap(block, (int index) => (index >= 0 && index < count) ? map(index) : -1, count);
    }

    private void Remap(ByteBlock block, Func<int, int> map, int count)
    {
        if (block.GetRawData() != null && block.GetRawData().Length != 0)
        {
            FrameBuffer2 buffer = new FrameBuffer2();
            buffer.Deserialize(block.GetRawData());
            block.SetData(this.Remap(buffer, map, count).Serialize());
        }
    }

    /// <summary>
    /// A buffer without per-frame luminance is passed through unchanged. Otherwise each output slot takes
    /// the value stored at the mapped source position. A source position past the array yields 0.
    /// </summary>
    private FrameBuffer2 Remap(FrameBuffer2 buffer, Func<int, int> map, int count)
    {
        int[] sourceLuminance = buffer.GetLuminanceByFrame();
        FrameBuffer2 result;
        if (sourceLuminance == null)
        {
            buffer.SetLuminanceByFrame(null);
            result = buffer;
        }
        else
        {
            // Length equals count; a negative count throws OverflowException here.
            int[] mapped = new int[count - 1 + 1];
            List<int> missing = new List<int>();
            int index = 0;
            while (true)
            {
                int current = index;
                int last = count - 1;
                if (current > last)
                {
                    break;
                }
                int sourceIndex = map(index);
                if (sourceIndex >= 0)
                {
                    mapped[index] = ((sourceIndex < sourceLuminance.Length) ? sourceLuminance[sourceIndex] : 0);
                }
                else
                {
                    missing.Add(index);
                }
                index++;
            }
            // Unmapped slots copy the slot before them, in ascending order, so a run of gaps
            // inherits the last value, while slot 0 stays 0. For example, maps of -1, 5, -1, -1
            // give 0, v5, v5, v5.
            int missingIndex = 0;
            while (true)
            {
                int current = missingIndex;
                int last = missing.Count - 1;
                if (current > last)
                {
                    break;
                }
                int target = missing[missingIndex];
                if (target > 0)
                {
                    mapped[target] = mapped[target - 1];
                }
                missingIndex++;
            }
            buffer.SetLuminanceByFrame(mapped);
            result = buffer;
        }
        return result;
    }
}
