/*
 * Writes length-prefixed blocks to a stream: one calibration block when constructed, then one
 * header block per appended frame. Each block is serialized into a reused memory buffer, and
 * blocks of 4096 bytes or more are gzip-compressed into a second reused buffer. The 4-byte prefix
 * holds the payload size, negated when the payload is compressed. Writes run asynchronously, and
 * every new block first waits for the previous write. The stream offset adds up payload sizes
 * only, without the prefixes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class AsyncFrameWriter : IDisposable
{
    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes and 512 &lt;&lt; 10 is 524,288 bytes; these are only the
    /// starting capacities of the two buffers.
    /// </summary>
    private static readonly int MinHeaderSize = 4 /* MB */ << 20;
    private static readonly int MinCompressionSize = 512 /* kB */ << 10;
    /// <summary>
    /// Serves both as the size at which compression starts and as the chunk size for copying to the
    /// stream.
    /// </summary>
    private static readonly int BufferSize = 4096;

    private readonly Stream inputStream;
    private readonly MemoryStream headerBuf;
    private readonly MemoryStream segmentBuf;
    private Task pendingTask;
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    public readonly ChannelSettings State;
    private int streamOffset;
    private int frameCount;

    public AsyncFrameWriter(Stream inputStream, ChannelSettings state)
    {
        this.inputStream = inputStream;
        State = state;
        headerBuf = new MemoryStream(MinHeaderSize);
        segmentBuf = new MemoryStream(MinCompressionSize);

        // The offset starts at 0, so after this it equals the calibration block's payload size.
        SetStreamOffset(GetStreamOffset() + CompressHeaderAndWrite(bw => BinarySerialization.WriteSensorCalibration(bw, State)));
    }

    public int GetStreamOffset()
    {
        return streamOffset;
    }

    private void SetStreamOffset(int value)
    {
        streamOffset = value;
    }

    public int GetFrameCount()
    {
        return frameCount;
    }

    private void SetFrameCount(int value)
    {
        frameCount = value;
    }

    private int CompressHeaderAndWrite(Action<BinaryWriter> action)
    {
        // Both buffers are reused, so a write still copying from them must finish first; a failed
        // earlier write surfaces here as an exception from Wait.
        WaitPreviousTask();
        headerBuf.SetLength(0);
        using (var bw = new BinaryWriter(headerBuf, Encoding.UTF8, true))
        {
            action(bw);
            bw.Flush();
        }
        // Example: a 1000-byte block is written raw with prefix 1000, while a 10,000-byte block is
        // gzipped and gets prefix minus its compressed length.
        if (headerBuf.Length < BufferSize)
        {
            pendingTask = WriteNowAsync(headerBuf, false);
            return (int)headerBuf.Length;
        }
        headerBuf.Position = 0;
        segmentBuf.SetLength(0);
        // leaveOpen keeps segmentBuf usable, and disposing the gzip stream writes its trailer
        // before the length is read below.
        using (var gzs = new GZipStream(segmentBuf, CompressionLevel.Optimal, true))
        {
            headerBuf.CopyTo(gzs);
            gzs.Flush();
        }
        pendingTask = WriteNowAsync(segmentBuf, true);
        return (int)segmentBuf.Length;
    }

    private async Task WriteNowAsync(MemoryStream bufferStream, bool compress)
    {
        var size = (int)bufferStream.Length;
        // BitConverter uses the machine's byte order for the prefix.
        var data = BitConverter.GetBytes(compress? -size : size);
        await inputStream.WriteAsync(data, 0, data.Length, cancel.Token)
            .ConfigureAwait(false);

        // The buffer's position is at its end after filling, so it must be rewound before copying.
        bufferStream.Position = 0;
        await bufferStream.CopyToAsync(inputStream, BufferSize, cancel.Token)
            .ConfigureAwait(false);
        await inputStream.FlushAsync().ConfigureAwait(false);
    }

    private void WaitPreviousTask()
    {
        if (pendingTask != null)
        {
            pendingTask.Wait();
            pendingTask = null;
        }
    }

    public void Dispose()
    {
        // The last frame's write is let finish before the stream closes; the catch below
        // swallows a failure in it.
        try
        {
            WaitPreviousTask();
        }
        catch (Exception)
        {
            // nothing to do
        }
        // Cancelling only after the wait means the last write is not cut short.
        cancel.Cancel();

        headerBuf.Dispose();
        segmentBuf.Dispose();
        inputStream.Dispose();
    }

    public int AppendFrame(FrameBuffer3 frame)
    {
        // The count is raised after the write, so the first appended frame returns 1.
        SetStreamOffset(GetStreamOffset() + CompressHeaderAndWrite(bw => BinarySerialization.WriteHeader(bw, frame)));
        SetFrameCount(GetFrameCount() + 1);

        return GetFrameCount();
    }
}
