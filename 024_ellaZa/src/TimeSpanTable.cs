/*
 * Stores one optional TimeSpan per item of each segment of a video frame, in a jagged table whose
 * shape is set by the source at construction. Serialize and Deserialize walk the cells row by row
 * with no size prefix, so a table must be constructed from a source of the same shape before
 * reading into it. Equality checks the total size, the shape and each cell, nulls included.
 */
using System;
using System.IO;

internal sealed class TimeSpanTable : IBinaryPersistable
{
    private int totalSize;
    private TimeSpan?[][] offsets;

    public TimeSpanTable(IVideoFrame source)
    {
        var sources = System.Linq.Enumerable.ToList(source.GetSegments());
        this.offsets = new TimeSpan?[sources.Count][];
        for (int row = 0; row < this.offsets.Length; row++)
        {
            this.offsets[row] = new TimeSpan?[System.Linq.Enumerable.Count(sources[row].GetItems())];
            // Counts 8 bytes per cell: segments of 3 and 5 items give (3 + 5) * 8 = 64.
            this.SetTotalSize(this.GetTotalSize() + (this.offsets[row].Length * 8));
        }
    }

    public int GetTotalSize() { return this.totalSize; }
    private void SetTotalSize(int value) { this.totalSize = value; }
    public int GetRowCount() { return this.offsets.Length; }
    public int GetColumnCount(int row) { return this.offsets[row].Length; }

    public void SetValue(int row, int col, TimeSpan? offset)
    {
        this.offsets[row][col] = offset;
    }
    public TimeSpan? GetValue(int row, int col)
    {
        return this.offsets[row][col];
    }

    public void Deserialize(BinaryReader reader)
    {
        foreach (var row in this.offsets)
        {
            for (int col = 0; col < row.Length; col++)
            {
                // Fills cells in the same row-major order that Serialize writes them; the shape
                // itself is never read from the stream.
                row[col] = SerializationExtensions.ReadTimeSpan(reader);
            }
        }
    }
    public void Serialize(BinaryWriter writer)
    {
        foreach (var row in this.offsets)
        {
            foreach (var value in row)
            {
                SerializationExtensions.WriteTimeSpan(writer, value);
            }
        }
    }
    public override bool Equals(object obj)
    {
        var that = obj as TimeSpanTable;
        if (that == null)
        {
            return false;
        }
        if (this.GetTotalSize() != that.GetTotalSize() ||
            this.offsets.Length != that.offsets.Length )
        {
            return false;
        }
        for (int i = 0; i < this.offsets.Length; i++)
        {
            if (this.offsets[i].Length != that.offsets[i].Length)
            {
                return false;
            }
            for (int j = 0; j < this.offsets[i].Length; j++)
            {
                var v1 = this.offsets[i][j];
                var v2 = that.offsets[i][j];
                // Two nulls count as equal, while a null and a value do not.
                if (v1.HasValue != v2.HasValue || (v1.HasValue ? v1.GetValueOrDefault() != v2.GetValueOrDefault() : false))
                {
                    return false;
                }
            }
        }
        return true;
    }
    public override int GetHashCode()
    {
        int hash = 0;
        foreach (var row in this.offsets)
        {
            foreach (var value in row)
            {
                // Null cells hash to 0, and with XOR two equal values cancel each other out.
                hash ^= value.GetHashCode();
            }
        }
        return hash;
    }
}
