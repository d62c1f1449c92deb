using System.IO;
using cytaRia;
using zalleLixMath;

internal sealed class FrameStatistics
{
	private StatisticalValue frameIntervals;

	private StatisticalValue framesPerSecond;

	private StatisticalValue frameGapsPerSecond;

	private int longestFrameGap;

	private int totalFrameGaps;

	private static readonly PayloadSerializer<FrameStatistics> Serializer;

	public StatisticalValue FramesPerSecond
	{
		get
		{
			return framesPerSecond;
		}
		set
		{
			framesPerSecond = value;
		}
	}

	public StatisticalValue FrameGapsPerSecond
	{
		get
		{
			return frameGapsPerSecond;
		}
		set
		{
			frameGapsPerSecond = value;
		}
	}

	public int LongestFrameGap
	{
		get
		{
			return longestFrameGap;
		}
		set
		{
			longestFrameGap = value;
		}
	}

	public int TotalFrameGaps
	{
		get
		{
			return totalFrameGaps;
		}
		set
		{
			totalFrameGaps = value;
		}
	}

	static FrameStatistics()
	{
		Serializer = new PayloadSerializer<FrameStatistics>();
	}

	public StatisticalValue GetFrameIntervals()
	{
		return frameIntervals;
	}

	public void SetFrameIntervals(StatisticalValue value)
	{
		frameIntervals = value;
	}

	public byte[] ToBytes()
	{
		BinaryWriter binaryWriter = MemoryStreamBag.AquireWriter();
		BinaryGuard.WriteStatistics(binaryWriter, frameIntervals);
		BinaryGuard.WriteStatistics(binaryWriter, framesPerSecond);
		BinaryGuard.WriteStatistics(binaryWriter, frameGapsPerSecond);
		binaryWriter.Write(longestFrameGap);
		binaryWriter.Write(totalFrameGaps);
		Serializer.Write(this, binaryWriter);
		return MemoryStreamBag.Release(binaryWriter);
	}

	public void FromBytes(byte[] data)
	{
		using (MemoryStream input = new MemoryStream(data))
		{
			using (BinaryReader binaryReader = new BinaryReader(input, MemoryStreamBag.DefaultEncoding, true))
			{
				frameIntervals = BinaryGuard.ReadStatistics(binaryReader);
				framesPerSecond = BinaryGuard.ReadStatistics(binaryReader);
				frameGapsPerSecond = BinaryGuard.ReadStatistics(binaryReader);
				longestFrameGap = binaryReader.ReadInt32();
				totalFrameGaps = binaryReader.ReadInt32();
				Serializer.Read(this, binaryReader);
			}
		}
	}

	public override bool Equals(object obj)
	{
		FrameStatistics other = obj as FrameStatistics;
		if (other == null)
		{
			return false;
		}
		return frameIntervals == other.frameIntervals && framesPerSecond == other.framesPerSecond && frameGapsPerSecond == other.frameGapsPerSecond && longestFrameGap == other.longestFrameGap && totalFrameGaps == other.totalFrameGaps && Serializer.ContentEquals(this, other);
	}

	public override int GetHashCode()
	{
		int hashCode = frameIntervals.GetHashCode();
		int hash = hashCode ^ framesPerSecond.GetHashCode();
		return hash ^ frameGapsPerSecond.GetHashCode() ^ longestFrameGap ^ totalFrameGaps ^ Serializer.ComputeHash(this);
	}
}
