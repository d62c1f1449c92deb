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
		return slopeOfDistances == to.slopeOfDistances
		       && slopeOfWeightsByDepth == to.slopeOfWeightsByDepth
		       && slopeOfWeighsByDistanceChange == to.slopeOfWeighsByDistanceChange
		       && totalWeight == to.totalWeight
		       && longestFrameGap == to.longestFrameGap
		       && diffuseByWeightsGaussianRadius == to.diffuseByWeightsGaussianRadius
		       && withinGroupsDiffusionRadius == to.withinGroupsDiffusionRadius
		       && serializer.ContentEquals(this, to);
	}

	public override int GetHashCode()
	{
		return
			slopeOfDistances.GetHashCode()
			^ slopeOfWeightsByDepth.GetHashCode()
			^ slopeOfWeighsByDistanceChange.GetHashCode()
			^ totalWeight ^ longestFrameGap
			^ diffuseByWeightsGaussianRadius
			^ withinGroupsDiffusionRadius
			^ serializer.ComputeHash(this);
	}

	#endregion

	private StatisticalValue slopeOfDistances;
	private StatisticalValue slopeOfWeightsByDepth;
	private StatisticalValue slopeOfWeighsByDistanceChange;
	private int totalWeight;
	private int longestFrameGap;
	private int diffuseByWeightsGaussianRadius;
	private int withinGroupsDiffusionRadius;
	private int[] luminanceByFrame;

	#region Accessors

	public StatisticalValue FramesPerSecond
	{
		get { return slopeOfDistances; }
		set { slopeOfDistances = value; }
	}

	public StatisticalValue BadFramesPerSecond
	{
		get { return slopeOfWeightsByDepth; }
		set { slopeOfWeightsByDepth = value; }
	}

	public StatisticalValue FrameGapsPerSecond
	{
		get { return slopeOfWeighsByDistanceChange; }
		set { slopeOfWeighsByDistanceChange = value; }
	}

	public int LongestBadFramesSegment
	{
		get { return totalWeight; }
		set { totalWeight = value; }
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
		get { return diffuseByWeightsGaussianRadius; }
		set { diffuseByWeightsGaussianRadius = value; }
	}

	public int TotalFrameGaps
	{
		get { return withinGroupsDiffusionRadius; }
		set { withinGroupsDiffusionRadius = value; }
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
		BinaryGuard.WriteStatistics(writer, slopeOfDistances);
		BinaryGuard.WriteStatistics(writer, slopeOfWeightsByDepth);
		BinaryGuard.WriteStatistics(writer, slopeOfWeighsByDistanceChange);
		writer.Write(totalWeight);
		writer.Write(longestFrameGap);
		writer.Write(diffuseByWeightsGaussianRadius);
		writer.Write(withinGroupsDiffusionRadius);
		serializer.Write(this, writer);
		return MemoryStreamBag.Release(writer);
	}

	internal void Deserialize(byte[] bytes)
	{
		using (MemoryStream stream = new MemoryStream(bytes))
		using (BinaryReader reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
		{
			slopeOfDistances = BinaryGuard.ReadStatistics(reader);
			slopeOfWeightsByDepth = BinaryGuard.ReadStatistics(reader);
			slopeOfWeighsByDistanceChange = BinaryGuard.ReadStatistics(reader);
			totalWeight = reader.ReadInt32();
			longestFrameGap = reader.ReadInt32();
			diffuseByWeightsGaussianRadius = reader.ReadInt32();
			withinGroupsDiffusionRadius = reader.ReadInt32();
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
