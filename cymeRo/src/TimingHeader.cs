using System.IO;

/// <summary>
/// The file's offset table: where the description, the sample index and the statistics start,
/// saved as a fixed-size binary record at the end of the file.
/// </summary>
internal sealed class TimingHeader : IBinaryState
{
	private long sampleIndexOffset;

	private long statisticsOffset;

	private long descriptionOffset;

	public long GetSampleIndexOffset()
	{
		return sampleIndexOffset;
	}

	public void SetSampleIndexOffset(long value)
	{
		sampleIndexOffset = value;
	}

	public long GetStatisticsOffset()
	{
		return statisticsOffset;
	}

	public void SetStatisticsOffset(long value)
	{
		statisticsOffset = value;
	}

	public long GetDescriptionOffset()
	{
		return descriptionOffset;
	}

	public void SetDescriptionOffset(long value)
	{
		descriptionOffset = value;
	}

	public static int GetByteSize()
	{
		// Three 8-byte longs plus a 4-byte marker: 8 * 3 + 4 = 28.
		return 28;
	}

	public void SaveState(BinaryWriter writer)
	{
		writer.Write(GetSampleIndexOffset());
		writer.Write(GetStatisticsOffset());
		writer.Write(GetDescriptionOffset());
		// Trailing marker lets LoadState check the record was read in the same layout.
		writer.Write(1868915817u);
	}

	public void LoadState(BinaryReader reader)
	{
		SetSampleIndexOffset(reader.ReadInt64());
		SetStatisticsOffset(reader.ReadInt64());
		SetDescriptionOffset(reader.ReadInt64());
		BinaryGuard.ExpectUInt32(reader, 1868915817u);
	}

	/// <summary>
	/// Equality covers the three offsets only; the marker is not state.
	/// </summary>
	public override bool Equals(object obj)
	{
		if (!(obj is TimingHeader other))
		{
			return false;
		}
		return GetSampleIndexOffset() == other.GetSampleIndexOffset() && GetStatisticsOffset() == other.GetStatisticsOffset() && GetDescriptionOffset() == other.GetDescriptionOffset();
	}

	public override int GetHashCode()
	{
		long num = GetSampleIndexOffset();
		int hashCode = num.GetHashCode();
		num = GetStatisticsOffset();
		int num2 = (hashCode ^ num.GetHashCode());
		num = GetDescriptionOffset();
		return num2 ^ num.GetHashCode();
	}
}
