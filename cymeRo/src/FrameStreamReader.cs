/*
 * Reads length-prefixed, optionally gzip-compressed blocks from a stream and decodes each with a
 * BinarySerialization reader. The constructor blocks, with a timeout, until the first block is
 * read into the channel settings. Each TryReceiveAsync call then reads one header block into the
 * reused session info. All blocks land in one shared buffer that grows on demand.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class FrameStreamReader : IStreamSession, IDisposable
{
	private const int SizeOfBuffer = 4 * 1024 * 1024;

	private readonly Stream stream;
	private byte[] buffer;
	private readonly ChannelSettings channelSettings = new ChannelSettings();
	private readonly FrameBuffer3 sessionInfo;
	private IOException lastError;

	public FrameStreamReader(Stream stream, double timeoutSeconds = 10d)
	{
		this.stream = stream;
		buffer = new byte[SizeOfBuffer];
		var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
		// Wait surfaces read failures and the timeout as an AggregateException thrown from the
		// constructor.
		OperationCompletedAsync<ChannelSettings>(BinarySerialization.ReadSensorCalibration, GetChannelSettings(), cancel.Token).Wait();
		sessionInfo = new FrameBuffer3(GetChannelSettings());
	}

	public void Dispose()
	{
		stream.Dispose();
	}

	public ChannelSettings GetChannelSettings()
	{
		return channelSettings;
	}

	public FrameBuffer3 GetSessionInfo()
	{
		return sessionInfo;
	}

	public bool HasData()
	{
		var networkStream = stream as NetworkStream;
		if (networkStream == null)
			return true;
		return networkStream.DataAvailable;
	}

	public IOException GetLastError()
	{
		return lastError;
	}

	private void SetLastError(IOException error)
	{
		lastError = error;
	}

	public async Task<bool> TryReceiveAsync(CancellationToken cancel)
	{
		SetLastError(null);
		// Only seekable streams can detect a clean end here; other streams fail on the read with
		// EndOfStreamException instead.
		if (stream.CanSeek && stream.Length == stream.Position)
			return false;

		try
		{
			await OperationCompletedAsync<FrameBuffer3>(BinarySerialization.ReadHeader, GetSessionInfo(), cancel).ConfigureAwait(false);
			return GetSessionInfo().IsValid();
		}
		catch (IOException e)
		{
			// EndOfStreamException is an IOException, so a truncated stream also ends up here;
			// cancellation is not caught and propagates.
			GetSessionInfo().Reset();
			SetLastError(e);
			return false;
		}
	}

	private async Task OperationCompletedAsync<T>(Action<BinaryReader, T> action, T context, CancellationToken cancel)
	{
		await ReadBytesAsync(4, cancel).ConfigureAwait(false);
		// A negative prefix marks a compressed payload whose size is its magnitude; int.MinValue
		// has no positive counterpart for Math.Abs.
		int length = BitConverter.ToInt32(buffer, 0);
		bool compressed = length < 0;
		if (length == int.MinValue)
			throw new IOException("Invalid block length.");
		length = Math.Abs(length);

		await ReadBytesAsync(length, cancel).ConfigureAwait(false);

		// The payload view shares the buffer, so decoding must finish before the next read
		// overwrites it.
		Stream payload = new MemoryStream(buffer, 0, length, false);
		if (compressed)
			payload = new GZipStream(payload, CompressionMode.Decompress);
		using (var reader = new BinaryReader(payload, Encoding.UTF8, false))
		{
			action(reader, context);
		}
	}

	private async Task ReadBytesAsync(int count, CancellationToken cancel)
	{
		int offset = 0;
		while (offset < count)
		{
			// Growth doubles but stops at count: a 4 MiB buffer reading 10 MiB becomes 8 MiB, then
			// 10 MiB.
			if (offset == buffer.Length)
				Array.Resize(ref buffer, (int)Math.Min((long)count, (long)buffer.Length * 2));
			int read = await stream.ReadAsync(buffer, offset, Math.Min(count, buffer.Length) - offset, cancel).ConfigureAwait(false);
			if (read == 0)
				throw new EndOfStreamException();
			offset += read;
		}
	}
}
