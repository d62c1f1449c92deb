using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal sealed class SampleIndex : IBinaryPersistable
{
    private long totalLength;
    private int sampleCount;
    private int maxSampleSize;
    private readonly IList<Histogram> blocks = new List<Histogram>();

    public SampleIndex()
    {
    }

    public long GetFirstOffset()
    {
        var firstBlock = blocks.FirstOrDefault();
        return firstBlock == null ? GetTotalLength() : firstBlock.GetBaseValue();
    }

    public void InitializeTotalLength(long length)
    {
        if (blocks.Count > 0)
            throw new InvalidOperationException("You must declare start timestamp before any frame markers are appended.");
        SetTotalLength(length);
    }

    public long GetTotalLength() { return totalLength; }
    private void SetTotalLength(long value) { totalLength = value; }
    public int GetSampleCount() { return sampleCount; }
    private void SetSampleCount(int value) { sampleCount = value; }
    public int GetMaxSampleSize() { return maxSampleSize; }
    private void SetMaxSampleSize(int value) { maxSampleSize = value; }

    public int GetAverageSampleLength()
    {
        var count = GetSampleCount();
        if (count <= 0)
            return 0;
        return (int)((GetTotalLength() - GetFirstOffset()) / GetSampleCount());
    }

    public void Append(int sampleSize)
    {
        var lastBlock = blocks.LastOrDefault();
        if (lastBlock == null || lastBlock.IsFull())
        {
            var newBlock = new Histogram();
            newBlock.SetBaseValue(GetTotalLength());
            lastBlock = newBlock;
            blocks.Add(lastBlock);
        }
        lastBlock.Add(sampleSize);
        var count = GetSampleCount();
        SetSampleCount(count + 1);
        SetTotalLength(GetTotalLength() + sampleSize);
        if (sampleSize > GetMaxSampleSize())
            SetMaxSampleSize(sampleSize);
    }

    public void Locate(int sampleIndex, out int sampleSize, out long offset)
    {
        int blockIndex = sampleIndex / 256;
        int blockSampleIndex = sampleIndex - blockIndex * 256;
        Histogram block = blocks[blockIndex];
        sampleSize = block.GetSample(blockSampleIndex);
        offset = block.SumPrefix(blockSampleIndex);
    }

    public void Serialize(BinaryWriter aBW)
    {
        aBW.Write((ushort)30268);
        aBW.Write(GetSampleCount());
        aBW.Write(GetTotalLength());
        aBW.Write(GetMaxSampleSize());
        ListSerializationExtensions.WriteAll<Histogram>(blocks, aBW);
        aBW.Write((ushort)15990);
    }

    public void Deserialize(BinaryReader aBR)
    {
        SerializationExtensions.ExpectUInt16(aBR, (ushort)30268);
        SetSampleCount(aBR.ReadInt32());
        SetTotalLength(aBR.ReadInt64());
        SetMaxSampleSize(aBR.ReadInt32());
        ListSerializationExtensions.ReadAll<Histogram>(blocks, aBR);
        SerializationExtensions.ExpectUInt16(aBR, (ushort)15990);
    }

    public override bool Equals(object obj)
    {
        var anotherOne = obj as SampleIndex;
        if (anotherOne == null)
            return false;
        return GetSampleCount() == anotherOne.GetSampleCount()
            && GetTotalLength() == anotherOne.GetTotalLength()
            && this.GetMaxSampleSize() == anotherOne.GetMaxSampleSize()
            && ListSerializationExtensions.SequenceEqualItems<Histogram>(this.blocks, anotherOne.blocks);
    }

    public override int GetHashCode()
    {
        return GetSampleCount() ^ GetTotalLength().GetHashCode() ^ GetMaxSampleSize() ^ ListSerializationExtensions.GetItemsHash<Histogram>(blocks);
    }
}
