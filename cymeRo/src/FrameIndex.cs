using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Frame timing index: frame delays stored in tables of up to 256, each table knowing the tick at
/// which it starts.
/// </summary>
internal sealed class FrameIndex : IBinaryState
{
	private long endTime;

	private int frameCount;

	private int maxFrameSize;

	private readonly IList<FrameOffsetTable> frameTables = new System.Collections.Generic.List<FrameOffsetTable>();

	private void SetEndTime(long value)
	{
		endTime = value;
	}

	public long GetStartTime()
	{
		// With no frames the start equals the end, which holds the start time set earlier.
		return System.Linq.Enumerable.FirstOrDefault(frameTables)?.GetStartTicks() ?? GetEndTime();
	}

	public void SetStartTime(long value)
	{
		// The start can only be set before any frame is added, since the tables and end time build
		// on it.
		if (frameTables.Count > 0)
		{
			throw new System.InvalidOperationException(EncryptedResourceLoader.GetString(382291558));
		}
		SetEndTime(value);
	}

	public long GetEndTime()
	{
		return endTime;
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

	public int GetFrameDuration()
	{
		if (FrameCount <= 0)
		{
			return 0;
		}
		// Average delay per frame, truncated; 1000 ticks over 3 frames gives 333.
		return (int)((GetEndTime() - GetStartTime()) / FrameCount);
	}

	public void AddFrame(int frameDelay)
	{
		FrameOffsetTable table = System.Linq.Enumerable.LastOrDefault(frameTables);
		// A new table starts at the current end time, so each table's start is the sum of all
		// earlier delays.
		if (table == null || table.IsFull())
		{
			table = new FrameOffsetTable();
			table.SetStartTicks(GetEndTime());
			frameTables.Add(table);
		}
		table.AddFrameDelay(frameDelay);
		FrameCount++;
		// The end time advances by each delay, so after frames of 10 and 20 from 0 it is 30.
		SetEndTime(GetEndTime() + frameDelay);
		if (frameDelay > GetMaxFrameSize())
		{
			SetMaxFrameSize(frameDelay);
		}
	}

	public void GetFrame(int frameIndex, out int delay, out long elapsedTicks)
	{
		// Frame 600 lies in table 2 at position 88; this assumes each table holds 256 before it is
		// full.
		int tableIndex = frameIndex / 256;
		int position = frameIndex - tableIndex * 256;
		FrameOffsetTable table = frameTables[tableIndex];
		delay = table.GetFrameDelay(position);
		elapsedTicks = table.GetElapsedTicks(position);
	}

	public void SaveState(BinaryWriter writer)
	{
		// Leading and trailing markers bracket the record; LoadState checks both in the same order
		// fields are written.
		writer.Write((ushort)30268);
		writer.Write(FrameCount);
		writer.Write(GetEndTime());
		writer.Write(GetMaxFrameSize());
		SerializableListExtensions.WriteAll(frameTables, writer);
		writer.Write((ushort)15990);
	}

	public void LoadState(BinaryReader reader)
	{
		BinaryGuard.ExpectUInt16(reader, 30268);
		FrameCount = reader.ReadInt32();
		SetEndTime(reader.ReadInt64());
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
		return FrameCount == otherIndex.FrameCount && GetEndTime() == otherIndex.GetEndTime() && GetMaxFrameSize() == otherIndex.GetMaxFrameSize() && SerializableListExtensions.ContentEquals(frameTables, otherIndex.frameTables);
	}

	public override int GetHashCode()
	{
		int count = FrameCount;
		long end = GetEndTime();
		return count ^ end.GetHashCode() ^ GetMaxFrameSize() ^ SerializableListExtensions.XorHashCode(frameTables);
	}
}
