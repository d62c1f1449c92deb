/*
 * Keeps a table of cell sizes, one row per frame entry of a recording and one cell per item in
 * that entry's frame list, along with a frame index. ComputeOffset turns the table into the start
 * and length of one cell in a layout where the rows are laid end to end. SaveState and LoadState
 * write and read the frame index followed by every cell in row order. The constructor fixes the
 * row and cell counts; loading never changes them.
 */
using System;
using System.IO;
using System.Linq;

sealed class StreamIndex : IBinaryState
{
    int frameIndex;
    int byteOffset;
    readonly int[][] cells;

    public StreamIndex(IRecordingInfo info)
    {
        var entries = info.GetFrameEntries().ToList();
        cells = new int[entries.Count][];
        // Four bytes for the frame index, plus four per cell, matching the bytes SaveState writes:
        // entries with 3 and 2 frames give 4 + 12 + 8 = 24.
        SetByteOffset(4);
        for (var chIdx = 0; chIdx < cells.Length; ++chIdx)
        {
            cells[chIdx] = new int[entries[chIdx].GetFrameList().Count()];
            SetByteOffset(GetByteOffset() + cells[chIdx].Length * 4);
        }
    }

    public int FrameIndex
    {
        get => frameIndex;
        set => frameIndex = value;
    }

    public int GetByteOffset()
    {
        return byteOffset;
    }

    void SetByteOffset(int size)
    {
        byteOffset = size;
    }

    public int GetEntryCount()
    {
        return cells.Length;
    }

    public int GetCellCount(int resolution)
    {
        return cells[resolution].Length;
    }

    public void SetCell(int resolution, int frame, int size)
    {
        cells[resolution][frame] = size;
    }

    public void ComputeOffset(int index, int subIndex, out int length, out int offset)
    {
        offset = 0;
        // Sums all cells of earlier rows, then the cells before subIndex in row index: with rows
        // [10, 20, 30] and [5, 7], ComputeOffset(1, 1) gives offset 65 and length 7.
        for (var bitmapResolution = 0; bitmapResolution <= index; ++bitmapResolution)
            for (var cell = 0; cell < (bitmapResolution == index ? subIndex : cells[bitmapResolution].Length); ++cell)
                offset = offset + cells[bitmapResolution][cell];
        length = cells[index][subIndex];
    }

    public int ComputeTotalSize()
    {
        // The end of the last cell is the total of all cells, 72 in the example above; a table
        // whose last row has no cells gives index -1 here and throws.
        int bitmapResolution = GetEntryCount() - 1;
        int frame = GetCellCount(bitmapResolution) - 1;
        ComputeOffset(bitmapResolution, frame, out int blob, out int streamOffset);
        return blob + streamOffset;
    }

    public void LoadState(BinaryReader reader)
    {
        FrameIndex = reader.ReadInt32();

        foreach (var column in cells)
            for (var index = 0; index < column.Length; ++index)
            {
                var value = reader.ReadInt32();
                // Negative sizes are rejected with InvalidFrameException; cells read before it
                // have already been overwritten.
                if (value < 0)
                    throw new InvalidFrameException();
                column[index] = value;
            }
    }

    public void SaveState(BinaryWriter writer)
    {
        writer.Write(FrameIndex);

        void Write(int value)
        {
            writer.Write(value);
        }

        foreach (var column in cells)
            foreach (var value in column)
                Write(value);
    }

    public override bool Equals(object obj)
    {
        var other = obj as StreamIndex;
        if (null == other)
            return false;
        if (FrameIndex != other.FrameIndex || GetByteOffset() != other.GetByteOffset() || cells.Length != other.cells.Length)
            return false;
        for (var channelIndex = 0; channelIndex < cells.Length; ++channelIndex)
        {
            if (cells[channelIndex].Length != other.cells[channelIndex].Length)
                return false;
            for (int subIndex = 0; subIndex < cells[channelIndex].Length; ++subIndex)
                if (cells[channelIndex][subIndex] != other.cells[channelIndex][subIndex])
                    return false;
        }
        return true;
    }

    public override int GetHashCode()
    {
        // Uses only fields that Equals compares, so equal indexes share a hash.
        return FrameIndex ^ GetByteOffset();
    }
}
