using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;
using zalleLixMath;
using zalleLixSkeletonModels;

internal sealed class FrameBuffer2 : IStatisticsSource
{
	#region Equals, GetHashCode

	private static readonly MemberSerializer<FrameBuffer2> serializer;

	static FrameBuffer2()
	{
		serializer = new MemberSerializer<FrameBuffer2>();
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
		       && averageSubtractive == to.averageSubtractive
		       && diffuseByWeightsGaussianRadius == to.diffuseByWeightsGaussianRadius
		       && withinGroupsDiffusionRadius == to.withinGroupsDiffusionRadius
		       && serializer.AreEqual(this, to);
	}

	public override int GetHashCode()
	{
		return
			slopeOfDistances.GetHashCode()
			^ slopeOfWeightsByDepth.GetHashCode()
			^ slopeOfWeighsByDistanceChange.GetHashCode()
			^ totalWeight ^ averageSubtractive
			^ diffuseByWeightsGaussianRadius
			^ withinGroupsDiffusionRadius
			^ serializer.ComputeChecksum(this);
	}

	#endregion

	private StatisticalValue slopeOfDistances;
	private StatisticalValue slopeOfWeightsByDepth;
	private StatisticalValue slopeOfWeighsByDistanceChange;
	private int totalWeight;
	private int averageSubtractive;
	private int diffuseByWeightsGaussianRadius;
	private int withinGroupsDiffusionRadius;
	private int[] distances;

	#region Accessors

	public StatisticalValue GetMean()
	{
		return slopeOfDistances;
	}

	public void SetMean(StatisticalValue value)
	{
		slopeOfDistances = value;
	}

	public StatisticalValue GetMaxValue()
	{
		return slopeOfWeightsByDepth;
	}

	public void SetDeviation(StatisticalValue value)
	{
		slopeOfWeightsByDepth = value;
	}

	public StatisticalValue GetMeanValue()
	{
		return slopeOfWeighsByDistanceChange;
	}

	public void SetMedian(StatisticalValue value)
	{
		slopeOfWeighsByDistanceChange = value;
	}

	public int GetWidth()
	{
		return totalWeight;
	}

	public void SetLow(int value)
	{
		totalWeight = value;
	}

	public int GetHeight()
	{
		return averageSubtractive;
	}

	public void SetHigh(int value)
	{
		averageSubtractive = value;
	}

	public int GetStride()
	{
		return diffuseByWeightsGaussianRadius;
	}

	public void SetStart(int value)
	{
		diffuseByWeightsGaussianRadius = value;
	}


	public int GetChannelCount()
	{
		return withinGroupsDiffusionRadius;
	}

	public void SetEnd(int value)
	{
		withinGroupsDiffusionRadius = value;
	}

	public int[] GetHistogram()
	{
		return distances;
	}

	public void SetHistogram(int[] value)
	{
		distances = value;
	}

	#endregion

	/// <summary>
	/// Field order here must mirror Deserialize exactly; the histogram is written last through the
	/// member serializer.
	/// </summary>
	internal byte[] Serialize()
	{
		BinaryWriter writer = MemoryStreamBag.AquireWriter();
		SerializationExtensions.WriteStatistics(writer, slopeOfDistances);
		SerializationExtensions.WriteStatistics(writer, slopeOfWeightsByDepth);
		SerializationExtensions.WriteStatistics(writer, slopeOfWeighsByDistanceChange);
		writer.Write(totalWeight);
		writer.Write(averageSubtractive);
		writer.Write(diffuseByWeightsGaussianRadius);
		writer.Write(withinGroupsDiffusionRadius);
		serializer.Serialize(this, writer);
		return MemoryStreamBag.Release(writer);
	}

	internal void Deserialize(byte[] bytes)
	{
		using (MemoryStream stream = new MemoryStream(bytes))
		using (BinaryReader reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
		{
			slopeOfDistances = SerializationExtensions.ReadStatistics(reader);
			slopeOfWeightsByDepth = SerializationExtensions.ReadStatistics(reader);
			slopeOfWeighsByDistanceChange = SerializationExtensions.ReadStatistics(reader);
			totalWeight = reader.ReadInt32();
			averageSubtractive = reader.ReadInt32();
			diffuseByWeightsGaussianRadius = reader.ReadInt32();
			withinGroupsDiffusionRadius = reader.ReadInt32();
			serializer.Deserialize(this, reader);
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
			return getBytes(statistics.GetHistogram());
		}

		internal void ReadHistogram(FrameBuffer2 statistics, byte[] bytes)
		{
			statistics.SetHistogram(getIntsFromBytes(bytes));
		}
	}
}
