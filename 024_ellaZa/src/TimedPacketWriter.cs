/*
 * Packs timestamped records into a fixed buffer after a reserved header region of HeaderSize
 * bytes, then hands the filled bytes out either by copy or through an encoder. WriteHeader may be
 * called at any point, since it restores the write position afterwards. Each hand-off rewinds to
 * just past the header without clearing it.
 */
using zalleLixMath;
using System;

internal sealed class TimedPacketWriter
{
	public readonly int Rows;
	public readonly int Columns;

	private readonly int _trackDataSize;
	private readonly byte[] _buffer;
	private readonly System.IO.MemoryStream _memStream;
	private readonly System.IO.BinaryWriter _bw;

	public TimedPacketWriter(int rows, int columns)
	{
		Rows = rows;
		Columns = columns;

		_trackDataSize = GetCodecSize(rows);

		var headerSize = ComputeSize(rows, columns);

		_buffer = new byte[headerSize];
		_memStream = new System.IO.MemoryStream(_buffer);
		_bw = new System.IO.BinaryWriter(_memStream);
		ResetHeader();
	}

	public static readonly int HeaderSize = 40;

	public static int ComputeSize(int rows, int columns)
	{
		var headerSize = HeaderSize;

		// Each record costs its codec size, and room is made for five records per column; rows 100
		// and columns 2 give 40 + 112 * 2 * 5 = 1160 bytes.
		headerSize += GetCodecSize(rows) * columns * 5;

		return headerSize;
	}

	private static int GetCodecSize(int width)
	{
		// Twelve bytes cover the 8-byte tick count and the 4-byte length that TryWrite puts before
		// each payload.
		var codecPerLineSize = 12;
		codecPerLineSize += width;
		return codecPerLineSize;
	}

	public int Capacity()
	{
		return _buffer.Length;
	}

	public bool TryWrite(TimeSpan time, byte[] buffer, int offset, int length)
	{
		if (_memStream.Position + _trackDataSize > _buffer.Length)
			return false;

		_bw.Write(time.Ticks);
		_bw.Write(length);
		_bw.Write(buffer, offset, length);

		return true;
	}

	public void WriteHeader(Quaternion heading, TimeSpan t)
	{
		var currentPosition = _memStream.Position;

		_memStream.Position = 0;
		_bw.Write(heading.W);
		_bw.Write(heading.X);
		_bw.Write(heading.Y);
		_bw.Write(heading.Z);
		_bw.Write(t.Ticks);
		_memStream.Position = currentPosition;
	}

	public int CopyTo(byte[] target, int offset)
	{
		var result = (int)_memStream.Position;
		System.Buffer.BlockCopy(_buffer, 0, target, offset, result);
		ResetHeader();
		return result;
	}

	public int CopyViaCopier(GyroQuaternionEncoder w, byte[] target)
	{
		var result = (int)_memStream.Position;
		var result2 = w.Process(_buffer, result, target);
		ResetHeader();
		return result2;
	}

	private void ResetHeader()
	{
		_memStream.Position = HeaderSize;
	}
}
