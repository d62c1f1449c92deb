/*
 * Holds a reusable byte buffer with an index, a valid-data length and a timestamp. Reset marks the
 * buffer empty, using TimeSpan.MinValue as the no-timestamp value. SwapData exchanges only the
 * arrays and leaves indexes, lengths and stamps in place.
 */
using System;

sealed class FrameBuffer
{
	private readonly int index;
	private byte[] data;
	private int dataSize;
	private TimeSpan stamp;

	public FrameBuffer(int index, int size)
	{
		this.index = index;
		data = new byte[size];
		Reset();
	}

	public int GetIndex()
	{
		return index;
	}
	public byte[] GetData()
	{
		return data;
	}
	public int GetValidLength()
	{
		return dataSize;
	}
	public void SetValidLength(int newSize)
	{
		dataSize = newSize;
	}
	public TimeSpan GetTimestamp()
	{
		return stamp;
	}
	public void SetTimestamp(TimeSpan newStamp)
	{
		stamp = newStamp;
	}
	public void Reset()
	{
		dataSize = 0;
		SetTimestamp(TimeSpan.MinValue);
	}

	public static void SwapData(FrameBuffer first, FrameBuffer second)
	{
		var tmp = second.data;
		second.data = first.data;
		first.data = tmp;
	}

	public static FrameBuffer[] CreateArray(System.Collections.Generic.IEnumerable<int> sizes)
	{
		var i = 0;
		// Indexes follow enumeration order from 0. The captured counter means ToArray must run
		// here, once.
		return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(sizes, size => new FrameBuffer(i++, size)));
	}
}
