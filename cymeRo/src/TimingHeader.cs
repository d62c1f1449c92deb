using System.IO;

/// <summary>
/// Start, end and duration of a recording span, saved as a fixed-size binary record.
/// </summary>
internal sealed class TimingHeader : IBinaryState
{
	private long startTime;

	private long endTime;

	private long duration;

	public long GetStartTime()
	{
		return startTime;
	}

	public void SetStartTime(long a)
	{
		startTime = a;
	}

	public long GetEndTime()
	{
		return endTime;
	}

	public void SetEndTime(long a)
	{
		endTime = a;
	}

	public long GetDuration()
	{
		return duration;
	}

	public void SetDuration(long a)
	{
		duration = a;
	}

	public static int GetByteSize()
	{
		// Three 8-byte longs plus a 4-byte marker: 8 * 3 + 4 = 28.
		return 28;
	}

	public void SaveState(BinaryWriter a)
	{
		a.Write(GetStartTime());
		a.Write(GetEndTime());
		a.Write(GetDuration());
		// Trailing marker lets LoadState check the record was read in the same layout.
		a.Write(1868915817u);
	}

	public void LoadState(BinaryReader a)
	{
		SetStartTime(a.ReadInt64());
		SetEndTime(a.ReadInt64());
		SetDuration(a.ReadInt64());
		BinaryGuard.ExpectUInt32(a, 1868915817u);
	}

	/// <summary>
	/// Equality covers the three times only; the marker is not state.
	/// </summary>
	public override bool Equals(object a)
	{
		if (!(a is TimingHeader otherSpan))
		{
			return false;
		}
		return GetStartTime() == otherSpan.GetStartTime() && GetEndTime() == otherSpan.GetEndTime() && GetDuration() == otherSpan.GetDuration();
	}

	public override int GetHashCode()
	{
		long num = GetStartTime();
		int hashCode = num.GetHashCode();
		num = GetEndTime();
		int num2 = (hashCode ^ num.GetHashCode());
		num = GetDuration();
		return num2 ^ num.GetHashCode();
	}
}
