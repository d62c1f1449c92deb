using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

/// <summary>
/// Container of serializable data.
/// </summary>
/// <typeparam name="T">Type to read and write.</typeparam>
internal sealed class PayloadSerializer<T> where T : class
{
	private readonly List<Entry> input = new List<Entry>();

	/// <summary>
	/// Create new instance of <see cref="PayloadSerializer{T}"/>
	/// </summary>
	public PayloadSerializer()
	{ }

	/// <summary>
	/// Register new data exchange container.
	/// </summary>
	/// <param name="key">Data header.</param>
	/// <param name="serialize">Data reading function.</param>
	/// <param name="deserialize">Data writing action.</param>
	public void Register(Int32 key, Func<T, Byte[]> serialize, Action<T, Byte[]> deserialize)
	{
		Entry? data = FindData(key);
		if (data.HasValue)
		{
			throw new ArgumentException(EncryptedResourceLoader.GetString(382291271) + key.ToString(), EncryptedResourceLoader.GetString(382291303));
		}

		data = new Entry
		{
			key = key,
			serialize = serialize,
			deserialize = deserialize
		};

		this.input.Add(data.Value);
	}

	/// <summary>
	/// Write packed container to binary stream.
	/// </summary>
	/// <param name="value">Value to write.</param>
	/// <param name="writer">Binary stream.</param>
	public void Write(T value, BinaryWriter writer)
	{
		foreach (var entry in this.input)
		{
			var bytes = entry.serialize(value);
			writer.Write(entry.key);
			writer.Write(bytes.Length);
			writer.Write(bytes);
		}

		writer.Write(0);
	}

	/// <summary>
	/// Read packed container from binary stream.
	/// </summary>
	/// <param name="value">Target container.</param>
	/// <param name="reader">Binary stream.</param>
	public void Read(T value, BinaryReader reader)
	{
		while (true)
		{
			var key = this.ReadKey(reader);
			if (!key.HasValue || key.Value <= 0)
			{
				break;
			}

			var size = reader.ReadInt32();
			var data = new Byte[size];
			if (reader.Read(data, 0, size) != size)
			{
				throw new InvalidFrameException();
			}

			var exchange = this.FindData(key.Value);
			exchange?.deserialize(value, data);
		}
	}

	/// <summary>
	/// Identify if two containers hold the same data.
	/// </summary>
	/// <param name="a">Current value.</param>
	/// <param name="b">Previous value.</param>
	/// <returns>Is equals containers contains the same data.</returns>
	public Boolean ContentEquals(T a, T b)
	{
		if (a is null)
		{
			return b is null;
		}

		if (b is null)
		{
			return false;
		}

		foreach (var exchange in this.input)
		{
			var oldData = exchange.serialize(a);
			var newData = exchange.serialize(b);

			if (!BinaryGuard.BytesEqual(oldData, newData))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Get hash-code for container.
	/// </summary>
	/// <param name="value">Container.</param>
	/// <returns>Container hash-code.</returns>
	public Int32 ComputeHash(T value)
	{
		if (value is null)
		{
			return 0;
		}

		var result = 0;
		foreach (var container in this.input)
		{
			var bytes = container.serialize(value);
			result ^= BinaryGuard.BytesHash(bytes);
		}

		return result;
	}

	/// <summary>
	/// Get exchange container with the given key.
	/// </summary>
	/// <param name="key">Key to seek.</param>
	/// <returns>Data container.</returns>
	private Entry? FindData(Int32 key)
	{
		return this.input.Where(a => a.key == key).Select(a => new Entry?(a)).FirstOrDefault();
	}

	/// <summary>
	/// Read key from stream.
	/// </summary>
	/// <param name="reader">Binary reader to decode data.</param>
	/// <returns>Key, or null at end of stream.</returns>
	private Int32? ReadKey(BinaryReader reader)
	{
		var buffer = new Byte[4];
		var length = reader.Read(buffer, 0, buffer.Length);
		if (length == 0)
		{
			return default;
		}

		if (length != buffer.Length)
		{
			throw new InvalidFrameException();
		}

		return BitConverter.ToInt32(buffer, 0);
	}

	/// <summary>
	/// Registered payload entry.
	/// </summary>
	private struct Entry
	{
		public Int32 key;
		public Func<T, Byte[]> serialize;
		public Action<T, Byte[]> deserialize;
	}
}
