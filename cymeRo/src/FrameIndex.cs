using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Frame size index: frame sizes stored in tables of up to 256, each table knowing the stream offset
/// at which it starts.
/// </summary>
internal sealed class FrameIndex : IBinaryState
{
	private long endOffset;

	private int frameCount;

	private int maxFrameSize;

	private readonly IList<FrameOffsetTable> frameTables = new System.Collections.Generic.List<FrameOffsetTable>();

	private void SetEndOffset(long value)
	{
		endOffset = value;
	}

	public long GetStartOffset()
	{
		// With no frames the start equals the end, which holds the start offset set earlier.
		return System.Linq.Enumerable.FirstOrDefault(frameTables)?.GetStartOffset() ?? GetEndOffset();
	}

	public void SetStartOffset(long value)
	{
		// The start can only be set before any frame is added, since the tables and end offset build
		// on it.
		if (frameTables.Count > 0)
		{
			throw new System.InvalidOperationException(EncryptedResourceLoader.GetString(382291558));
		}
		SetEndOffset(value);
	}

	public long GetEndOffset()
	{
		return endOffset;
	}

	public int FrameCount
	{
		get
		{
			return frameCount;
		}
		private set
		{
			frameCount = value;
		}
	}

	private void SetMaxFrameSize(int value)
	{
		maxFrameSize = value;
	}

	public int GetMaxFrameSize()
	{
		return maxFrameSize;
	}

	public int GetAverageFrameSize()
	{
		if (FrameCount <= 0)
		{
			return 0;
		}
		// Average size per frame, truncated; 1000 bytes over 3 frames gives 333.
		return (int)((GetEndOffset() - GetStartOffset()) / FrameCount);
	}

	public void AddFrame(int frameSize)
	{
		FrameOffsetTable table = System.Linq.Enumerable.LastOrDefault(frameTables);
		// A new table starts at the current end offset, so each table's start is the sum of all
		// earlier sizes.
		if (table == null || table.IsFull())
		{
			table = new FrameOffsetTable();
			table.SetStartOffset(GetEndOffset());
			frameTables.Add(table);
		}
		table.AddFrameSize(frameSize);
		FrameCount++;
		// The end offset advances by each size, so after frames of 10 and 20 from 0 it is 30.
		SetEndOffset(GetEndOffset() + frameSize);
		if (frameSize > GetMaxFrameSize())
		{
			SetMaxFrameSize(frameSize);
		}
	}

	public void GetFrame(int frameIndex, out int size, out long offset)
	{
		// Frame 600 lies in table 2 at position 88; this assumes each table holds 256 before it is
		// full.
		int tableIndex = frameIndex / 256;
		int position = frameIndex - tableIndex * 256;
		FrameOffsetTable table = frameTables[tableIndex];
		size = table.GetFrameSize(position);
		offset = table.GetFrameOffset(position);
	}

	public void SaveState(BinaryWriter writer)
	{
		// Leading and trailing markers bracket the record; LoadState checks both in the same order
		// fields are written.
		writer.Write((ushort)30268);
		writer.Write(FrameCount);
		writer.Write(GetEndOffset());
		writer.Write(GetMaxFrameSize());
		SerializableListExtensions.WriteAll(frameTables, writer);
		writer.Write((ushort)15990);
	}

	public void LoadState(BinaryReader reader)
	{
		BinaryGuard.ExpectUInt16(reader, 30268);
		FrameCount = reader.ReadInt32();
		SetEndOffset(reader.ReadInt64());
		SetMaxFrameSize(reader.ReadInt32());
		// Tables are read into the existing list, so load into a fresh index.
		SerializableListExtensions.ReadAll(frameTables, reader);
		BinaryGuard.ExpectUInt16(reader, 15990);
	}

	public override bool Equals(object obj)
	{
		if (!(obj is FrameIndex otherIndex))
		{
			return false;
		}
		return FrameCount == otherIndex.FrameCount && GetEndOffset() == otherIndex.GetEndOffset() && GetMaxFrameSize() == otherIndex.GetMaxFrameSize() && SerializableListExtensions.ContentEquals(frameTables, otherIndex.frameTables);
	}

	public override int GetHashCode()
	{
		int count = FrameCount;
		long end = GetEndOffset();
		return count ^ end.GetHashCode() ^ GetMaxFrameSize() ^ SerializableListExtensions.XorHashCode(frameTables);
	}
}
