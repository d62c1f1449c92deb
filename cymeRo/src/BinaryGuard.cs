/*
 * Extension helpers that write and read byte arrays, string pairs, nullable doubles, statistics,
 * optional time spans and buffer pairs with BinaryWriter and BinaryReader. Each Read expects the
 * exact order its Write produced. The equality helpers treat null and empty inputs as equal, and
 * the hash helpers return 0 for both, consistent with those equality rules. The Expect methods
 * check the marker values that bracket serialized objects.
 */
using zalleLixMath;
using System;
using System.Collections.Generic;
using System.IO;

internal static class BinaryGuard
{
	public static void WriteByteArray(this BinaryWriter writer, byte[] data)
	{
		// Null is written as length 0, so it reads back as an empty array, not null.
		int length = ((data == null) ? 0 : data.Length);
		// Caps a buffer at 268435456 bytes (256 MiB); ReadByteArray applies the same limit.
		if (length > 268435456)
		{
			throw new ArgumentException("Too long buffer");
		}
		writer.Write(length);
		if (length != 0)
		{
			writer.Write(data);
		}
	}

	public static byte[] ReadByteArray(this BinaryReader reader)
	{
		// A negative or oversized length prefix is treated as a corrupt frame; ReadBytes can still
		// return fewer bytes if the stream ends early.
		int length = reader.ReadInt32();
		if (length < 0 || length > 268435456)
		{
			throw new InvalidFrameException();
		}
		return reader.ReadBytes(length);
	}

	public static void WriteKeyValuePairs(this IList<KeyValuePair<string, string>> pairs, BinaryWriter writer)
	{
		KeyValuePair<string, string> keyValuePair = default(KeyValuePair<string, string>);
		writer.Write(pairs.Count);
		foreach (KeyValuePair<string, string> pair in pairs)
		{
			BinaryWriter output = writer;
			keyValuePair = pair;
			// Null keys and values are written as empty strings, so they come back as empty
			// strings.
			string s = keyValuePair.Key ?? string.Empty;
			output.Write(s);
			writer.Write(keyValuePair.Value ?? string.Empty);
		}
	}

	public static void ReadKeyValuePairs(this IList<KeyValuePair<string, string>> pairs, BinaryReader reader)
	{
		// The list is cleared first, so its old contents never mix with the entries read.
		pairs.Clear();
		int count = reader.ReadInt32();
		for (int i = 0; i < count; i++)
		{
			pairs.Add(new KeyValuePair<string, string>(reader.ReadString(), reader.ReadString()));
		}
	}

	public static void WriteNullableDoubles(this IList<double?> values, BinaryWriter writer)
	{
		writer.Write(values.Count);
		foreach (double? value in values)
		{
			BinaryWriter output = writer;
			double? current = value;
			// Null is stored as NaN; on reading, any NaN comes back as null, including a real NaN
			// value.
			double stored = ((!current.HasValue) ? double.NaN : current.GetValueOrDefault());
			output.Write(stored);
		}
	}

	public static void ReadNullableDoubles(this IList<double?> values, BinaryReader reader)
	{
		values.Clear();
		int count = reader.ReadInt32();
		for (int i = 0; i < count; i++)
		{
			double stored = reader.ReadDouble();
			IList<double?> destination = values;
			double? entry;
			if (!double.IsNaN(stored))
			{
				double? value = stored;
				entry = value;
			}
			else
			{
				entry = null;
			}
			destination.Add(entry);
		}
	}

	public static void WriteStatistics(this BinaryWriter writer, StatisticalValue value)
	{
		writer.Write(value.Average);
		writer.Write(value.Deviation);
		writer.Write(value.Max);
		writer.Write(value.Min);
	}

	public static StatisticalValue ReadStatistics(this BinaryReader reader)
	{
		double average = reader.ReadDouble();
		double deviation = reader.ReadDouble();
		double max = reader.ReadDouble();
		// Values are read in write order (average, deviation, max, min), and the fourth value,
		// min, is passed before max to the constructor.
		return new StatisticalValue(average, deviation, reader.ReadDouble(), max);
	}

	public static void WriteTimeSpan(this BinaryWriter writer, TimeSpan? value)
	{
		// Null is written as long.MinValue; ReadTimeSpan treats that as null and any other
		// tick count as a value.
		writer.Write(value?.Ticks ?? long.MinValue);
	}

	public static TimeSpan? ReadTimeSpan(this BinaryReader reader)
	{
		long ticks = reader.ReadInt64();
		if (ticks != long.MinValue)
		{
			return new TimeSpan(ticks);
		}
		if (ticks == long.MinValue)
		{
			return null;
		}
		throw new InvalidFrameException();
	}

	public static void WriteTilePair(this BinaryWriter writer, PixelBufferPair pair)
	{
		// Primary first, then secondary, each with its own length prefix; ReadTilePair reads them
		// in that order.
		writer.WriteByteArray(pair.primary);
		writer.WriteByteArray(pair.secondary);
	}

	public static PixelBufferPair ReadTilePair(this BinaryReader reader)
	{
		return new PixelBufferPair(reader.ReadByteArray(), reader.ReadByteArray());
	}

	public static bool BytesEqual(this byte[] left, byte[] right)
	{
		// Null matches null or an empty array; e.g. null against new byte[0] is equal, but null
		// against {1} is not.
		if (left == null || right == null)
		{
			return (left == null || left.Length == 0) && (right == null || right.Length == 0);
		}
		if (left.Length != right.Length)
		{
			return false;
		}
		for (int i = 0; i < left.Length; i++)
		{
			if (left[i] != right[i])
			{
				return false;
			}
		}
		return true;
	}

	public static bool KeyValuePairsEqual(this IList<KeyValuePair<string, string>> left, IList<KeyValuePair<string, string>> right)
	{
		if (left == null || right == null)
		{
			return (left == null || left.Count == 0) && (right == null || right.Count == 0);
		}
		if (left.Count != right.Count)
		{
			return false;
		}
		for (int i = 0; i < left.Count; i++)
		{
			KeyValuePair<string, string> leftPair = left[i];
			// Pairs are compared by position, with null keys and values counting as empty strings.
			string leftKey = leftPair.Key ?? string.Empty;
			KeyValuePair<string, string> rightPair = right[i];
			if (leftKey == (rightPair.Key ?? string.Empty))
			{
				leftPair = left[i];
				string leftValue = leftPair.Value ?? string.Empty;
				rightPair = right[i];
				if (leftValue == (rightPair.Value ?? string.Empty))
				{
					continue;
				}
			}
			return false;
		}
		return true;
	}

	public static bool NullableDoublesEqual(this IList<double?> left, IList<double?> right)
	{
		if (left == null || right == null)
		{
			return (left == null || left.Count == 0) && (right == null || right.Count == 0);
		}
		if (left.Count != right.Count)
		{
			return false;
		}
		for (int i = 0; i < left.Count; i++)
		{
			double? leftValue = left[i];
			double? rightValue = right[i];
			// Equal only when both entries are null, or both have values that match; e.g. null
			// against 0.0 fails on HasValue, and two NaN values are unequal because NaN never
			// equals NaN.
			if (!((leftValue.GetValueOrDefault() == rightValue.GetValueOrDefault()) & (leftValue.HasValue == rightValue.HasValue)))
			{
				return false;
			}
		}
		return true;
	}

	public static int BytesHash(this byte[] data)
	{
		if (data == null)
		{
			return 0;
		}
		int hash = 0;
		for (int i = 0; i < data.Length; i++)
		{
			// Each byte is XORed into byte lane i % 4 of the hash; e.g. {1, 2} gives 1 ^ (2 << 8)
			// = 513.
			hash ^= data[i] << i % 4 * 8;
		}
		return hash;
	}

	public static int KeyValuePairsHash(this IList<KeyValuePair<string, string>> pairs)
	{
		KeyValuePair<string, string> keyValuePair = default(KeyValuePair<string, string>);
		if (pairs == null)
		{
			return 0;
		}
		int hash = 0;
		foreach (KeyValuePair<string, string> pair in pairs)
		{
			int previous = hash;
			keyValuePair = pair;
			string key = keyValuePair.Key ?? string.Empty;
			int keyHash = key.GetHashCode();
			keyValuePair = pair;
			string value = keyValuePair.Value ?? string.Empty;
			// XOR makes the result independent of pair order, and null keys or values hash as
			// empty strings, matching KeyValuePairsEqual.
			hash = previous ^ keyHash ^ value.GetHashCode();
		}
		return hash;
	}

	public static int NullableDoublesHash(this IList<double?> values)
	{
		if (values == null)
		{
			return 0;
		}
		int hash = 0;
		foreach (double? value in values)
		{
			int previous = hash;
			double? current = value;
			// Null entries are hashed as double.MinValue, and entries combine by XOR.
			double hashed = ((!current.HasValue) ? double.MinValue : current.GetValueOrDefault());
			hash = previous ^ hashed.GetHashCode();
		}
		return hash;
	}

	/// <summary>
	/// Reads the value and throws InvalidFrameException on mismatch; the stream has advanced past it
	/// either way.
	/// </summary>
	public static void ExpectUInt32(this BinaryReader reader, uint expected)
	{
		if (reader.ReadUInt32() != expected)
		{
			throw new InvalidFrameException();
		}
	}

	public static void ExpectUInt16(this BinaryReader reader, ushort expected)
	{
		if (reader.ReadUInt16() != expected)
		{
			throw new InvalidFrameException();
		}
	}
}
