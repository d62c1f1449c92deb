using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

/// <summary>
/// Collection of values grouped by integer keys.
/// </summary>
internal sealed class KeyedValueIndex : IEnumerable<KeyedValueIndex.KeyValue>
{
	private readonly Dictionary<Int32, List<uint>> data = new Dictionary<Int32, List<uint>>();
	/// <summary>
	/// The bounds start inverted, so the first Add sets both to its key.
	/// </summary>
	private int minimum = Int32.MaxValue;
	private int maximum = Int32.MinValue;

	/// <summary>
	/// Create new instance of object.
	/// </summary>
	public KeyedValueIndex()
	{ }

	/// <summary>
	/// Add value to collection.
	/// </summary>
	/// <param name="key">Key to store the value under.</param>
	/// <param name="value">Value to store.</param>
	public void Add(Int32 key, uint value)
	{
		// A key's list is created on its first value, so every stored key has at least one value.
		// Duplicate values are kept.
		if(!this.data.TryGetValue(key, out List<uint> values))
		{
			values = new List<uint>();
			this.data.Add(key, values);
		}

		values.Add(value);
		this.minimum = Math.Min(this.minimum, key);
		this.maximum = Math.Max(this.maximum, key);
	}

	/// <summary>
	/// Sort all collections by value.
	/// </summary>
	public void SortValues()
	{
		foreach (var collection in this.data.Values)
		{
			collection.Sort();
		}
	}

	/// <summary>
	/// Check whether the container holds a key.
	/// </summary>
	/// <param name="key">Key to check.</param>
	/// <returns>Container contains the key.</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Boolean HasKey(Int32 key)
	{
		return this.data.ContainsKey(key);
	}

	/// <summary>
	/// Try to find the values of a key.
	/// </summary>
	/// <param name="key">Key to look up.</param>
	/// <param name="value">Result collection.</param>
	/// <returns>Collection is found.</returns>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public Boolean TryGetValues(Int32 key, out List<uint> value)
	{
		// The returned list is the stored one, so changing it changes the index.
		return this.data.TryGetValue(key, out value);
	}

	/// <summary>
	/// Get the next existing key after the given one.
	/// </summary>
	/// <param name="offset">Key to start after.</param>
	/// <returns>Next key, or -1 if there is none.</returns>
	public Int32 NextKey(Int32 offset)
	{
		// Scans every integer between offset and the largest key, so the cost grows with the gap:
		// from key 3 with the next key at 1000, it makes 997 lookups. When the index is empty,
		// maximum is still Int32.MinValue and the loop does not run.
		for (int i = offset + 1; i <= this.maximum; i++)
		{
			if(this.data.ContainsKey(i))
			{
				return i;
			}
		}

		return -1;
	}

	/// <summary>
	/// Get collection for a key.
	/// </summary>
	/// <param name="key">Key to look up.</param>
	/// <returns>Collection.</returns>
	public List<uint> this[Int32 key] => this.data[key];

	public IEnumerator<KeyValue> GetEnumerator()
	{
		// Dictionary order is not defined, so keys are sorted to yield ascending keys. Values come
		// in insertion order unless SortValues ran first.
		foreach(var keyCollection in this.data.Keys.OrderBy(key => key))
		{
			foreach (var value in this.data[keyCollection])
			{
				yield return new KeyValue(keyCollection, value);
			}
		}
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	/// <summary>
	/// Key and one of its values.
	/// </summary>
	public struct KeyValue
	{
		public readonly int Key;
		public readonly uint Value;

		public KeyValue(int key, uint value)
		{
			Key = key;
			Value = value;
		}
	}
}
