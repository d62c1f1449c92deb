/*
 * Holds a jagged table of nullable TimeSpan values whose shape comes from a recording: one row for
 * each frame entry, and one cell for each item in that entry's frame list. The shape is fixed in
 * the constructor. SaveState and LoadState stream the cells row by row without the shape, so a
 * saved stream can only be loaded into a table built with the same shape.
 */
using System;
using System.IO;
using System.Linq;
using zalleLixSkeletonModels;

internal sealed class TimeSpanTable : IBinaryState
{
    private int totalSize;

    private TimeSpan?[][] values;

    public TimeSpanTable(IRecordingInfo body)
    {
        var limbs = body.GetFrameEntries().ToList();
        values = new TimeSpan?[limbs.Count][];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = new TimeSpan?[limbs[i].GetFrameList().Count()];

            // Counts 8 bytes per cell; for example, rows of 3 and 5 cells give a total of 64.
            SetTotalSize(GetTotalSize() + values[i].Length * 8);
        }
    }

    public int GetTotalSize()  {return totalSize;}
    
    private void SetTotalSize(int count){totalSize = count;}

    public int GetRowCount() {return values.Length;}

    public int GetColumnCount(int limbIndex) {return values[limbIndex].Length;}

    public void SetValue(int limbIndex, int jointIndex, TimeSpan? value)
    {
        values[limbIndex][jointIndex] = value;
    }

    public TimeSpan? GetValue(int limbIndex, int jointIndex)
    {
        return values[limbIndex][jointIndex];
    }

    public void LoadState(BinaryReader binaryReader)
    {
        foreach (var limb in values)
        {
            for (int jointIndex = 0; jointIndex < limb.Length; jointIndex++)
            {
                // Fills the existing cells in place, reading exactly one value per cell; the row
                // lengths themselves are never read.
                limb[jointIndex] = BinaryGuard.ReadTimeSpan(binaryReader);
            }
        }
    }

    public void SaveState(BinaryWriter binaryWriter)
    {
        foreach (var limb in values)
        {
            foreach (var value in limb)
            {
                BinaryGuard.WriteTimeSpan(binaryWriter, value);
            }
        }
    }


    public override bool Equals(object obj)
    {
        TimeSpanTable other = obj as TimeSpanTable;

        if (other == null)
            return false;

        // The size check rejects tables that differ in cell count cheaply, before any cells are
        // compared.
        if (GetTotalSize() != other.GetTotalSize() || values.Length != other.values.Length)
            return false;

        for (int topLevelIndex = 0; topLevelIndex < values.Length; topLevelIndex++)
        {
            if (values[topLevelIndex].Length != other.values[topLevelIndex].Length)
                return false;

            for (int bottomLevelindex = 0; bottomLevelindex < values[topLevelIndex].Length; bottomLevelindex++)
            {
                TimeSpan? thisValue = values[topLevelIndex][bottomLevelindex];
                TimeSpan? otherValue = other.values[topLevelIndex][bottomLevelindex];
                // Lifted comparison: two nulls count as equal, and a null against any value counts
                // as different.
                if (thisValue != otherValue)
                    return false;
            }
        }

        return true;
    }

    public override int GetHashCode()
    {
        var hash = 0;

        foreach (var limb in values)
            foreach (var besides in limb)
            {
                // A null cell hashes to 0, so it leaves the hash unchanged. XOR also lets two
                // equal cells cancel each other out. Tables that are equal still always get the
                // same hash.
                hash ^= besides.GetHashCode();
            }

        return hash;
    }
}
