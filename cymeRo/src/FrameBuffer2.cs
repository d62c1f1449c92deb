using System;
using System.Collections.Generic;
using System.IO;
using cytaRia;
using zalleLixMath;

internal sealed class FrameBuffer2 : IFrameStatistics
{
	#region Equals, GetHashCode

	private static readonly PayloadSerializer<FrameBuffer2> serializer;

	static FrameBuffer2()
	{
		serializer = new PayloadSerializer<FrameBuffer2>();
		serializer.Register(1, HistogramSerializer.Instance.WriteHistogram, HistogramSerializer.Instance.ReadHistogram);
	}

	public override bool Equals(object obj)
	{
		FrameBuffer2 to = obj as FrameBuffer2;
		if (to == null)
		{
			return false;
		}
		// Equality covers the fixed fields plus whatever the member serializer holds, including
		// the histogram registered under key 1, so two instances differing only in histogram are
		// unequal.
		return framesPerSecond == to.framesPerSecond
		       && badFramesPerSecond == to.badFramesPerSecond
		       && frameGapsPerSecond == to.frameGapsPerSecond
		       && longestBadFramesSegment == to.longestBadFramesSegment
		       && longestFrameGap == to.longestFrameGap
		       && totalBadFrames == to.totalBadFrames
		       && totalFrameGaps == to.totalFrameGaps
		       && serializer.ContentEquals(this, to);
	}

	public override int GetHashCode()
	{
		return
			framesPerSecond.GetHashCode()
			^ badFramesPerSecond.GetHashCode()
			^ frameGapsPerSecond.GetHashCode()
			^ longestBadFramesSegment ^ longestFrameGap
			^ totalBadFrames
			^ totalFrameGaps
			^ serializer.ComputeHash(this);
	}

	#endregion

	private StatisticalValue framesPerSecond;
	private StatisticalValue badFramesPerSecond;
	private StatisticalValue frameGapsPerSecond;
	private int longestBadFramesSegment;
	private int longestFrameGap;
	private int totalBadFrames;
	private int totalFrameGaps;
	private int[] luminanceByFrame;

	#region Accessors

	public StatisticalValue FramesPerSecond
	{
		get { return framesPerSecond; }
		set { framesPerSecond = value; }
	}

	public StatisticalValue BadFramesPerSecond
	{
		get { return badFramesPerSecond; }
		set { badFramesPerSecond = value; }
	}

	public StatisticalValue FrameGapsPerSecond
	{
		get { return frameGapsPerSecond; }
		set { frameGapsPerSecond = value; }
	}

	public int LongestBadFramesSegment
	{
		get { return longestBadFramesSegment; }
		set { longestBadFramesSegment = value; }
	}

	public int GetLongestFrameGap()
	{
		return longestFrameGap;
	}

	public void SetLongestFrameGap(int value)
	{
		longestFrameGap = value;
	}

	public int TotalBadFrames
	{
		get { return totalBadFrames; }
		set { totalBadFrames = value; }
	}

	public int TotalFrameGaps
	{
		get { return totalFrameGaps; }
		set { totalFrameGaps = value; }
	}

	public int[] GetLuminanceByFrame()
	{
		return luminanceByFrame;
	}

	public void SetLuminanceByFrame(int[] value)
	{
		luminanceByFrame = value;
	}

	#endregion

	/// <summary>
	/// Field order here must mirror Deserialize exactly; the histogram is written last through the
	/// member serializer.
	/// </summary>
	internal byte[] Serialize()
	{
		BinaryWriter writer = MemoryStreamBag.AquireWriter();
		BinaryGuard.WriteStatistics(writer, framesPerSecond);
		BinaryGuard.WriteStatistics(writer, badFramesPerSecond);
		BinaryGuard.WriteStatistics(writer, frameGapsPerSecond);
		writer.Write(longestBadFramesSegment);
		writer.Write(longestFrameGap);
		writer.Write(totalBadFrames);
		writer.Write(totalFrameGaps);
		serializer.Write(this, writer);
		return MemoryStreamBag.Release(writer);
	}

	internal void Deserialize(byte[] bytes)
	{
		using (MemoryStream stream = new MemoryStream(bytes))
		using (BinaryReader reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
		{
			framesPerSecond = BinaryGuard.ReadStatistics(reader);
			badFramesPerSecond = BinaryGuard.ReadStatistics(reader);
			frameGapsPerSecond = BinaryGuard.ReadStatistics(reader);
			longestBadFramesSegment = reader.ReadInt32();
			longestFrameGap = reader.ReadInt32();
			totalBadFrames = reader.ReadInt32();
			totalFrameGaps = reader.ReadInt32();
			serializer.Read(this, reader);
		}
	}

	/// <summary>
	/// Null and empty histograms both serialize to zero bytes, so after a round trip a null
	/// histogram comes back as an empty array.
	/// </summary>
	private static byte[] getBytes(int[] from)
	{
		if (from == null || from.Length == 0)
		{
			return new byte[0];
		}
		byte[] bytes = new byte[from.Length * sizeof(int)];
		int index = 0;
		for (int j = 0; j < from.Length; j++)
		{
			byte[] b = BitConverter.GetBytes(from[j]);
			for (int i = 0; i < sizeof(int); i++)
			{
				bytes[index++] = b[i];
			}
		}
		return bytes;
	}

	private static int[] getIntsFromBytes(byte[] from)
	{
		// Integer division drops a trailing partial group; a 10-byte input gives two values and
		// the last 2 bytes are ignored, which keeps ToInt32 within bounds.
		int[] v = new int[from.Length / sizeof(int)];
		int index = 0;
		for (int j = 0; j < from.Length; j += sizeof(int))
		{
			v[index++] = BitConverter.ToInt32(from, j);
		}
		return v;
	}

	[Serializable]
	private sealed class HistogramSerializer
	{
		public static readonly HistogramSerializer Instance = new HistogramSerializer();

		internal byte[] WriteHistogram(FrameBuffer2 statistics)
		{
			return getBytes(statistics.GetLuminanceByFrame());
		}

		internal void ReadHistogram(FrameBuffer2 statistics, byte[] bytes)
		{
			statistics.SetLuminanceByFrame(getIntsFromBytes(bytes));
		}
	}
}
