/*
 * Decodes a video on a background thread and re-encodes it on the caller's thread, moving frames
 * through a fixed pool of six buffers. The constructor opens the decoder, builds the recorder and
 * the pool, then starts ReadFrames. ReadFrames takes a free buffer, decodes into it and queues it
 * as ready. ConvertNextFrame takes a ready buffer, encodes it if the reader has not, writes it and
 * returns it to the free queue. Two auto-reset events wake each side, a manual-reset event stops
 * the reader, and syncRoot guards the last written frame that SeekToFrame and GetBufferedFrames
 * read.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using cytaRia;

internal sealed class BackgroundFrameReader : IRecordingBuffer, IDisposable
{
    private cytaRia.Imaging.LuminanceCalculator luminanceCalculator;
    /// <summary>
    /// Guards lastFrameData and lastFrameIndex: ConvertNextFrame writes them, while SeekToFrame and
    /// GetBufferedFrames read them.
    /// </summary>
    private readonly object syncRoot = new object();

    private readonly string outputPath;
    private readonly int quality;

    private readonly MediaDecoder decoder;
    private readonly VideoRecorder recorder;

    /// <summary>
    /// Buffers move only between these two queues and the local each thread holds, so together they
    /// always account for the six buffers made in the constructor.
    /// </summary>
    private readonly ConcurrentQueue<FrameBuffer> readyFrames = new ConcurrentQueue<FrameBuffer>();
    private readonly ConcurrentQueue<FrameBuffer> freeFrames = new ConcurrentQueue<FrameBuffer>();

    private readonly AutoResetEvent frameReadyEvent;
    private readonly AutoResetEvent frameFreedEvent;
    /// <summary>
    /// Manual reset so that, once set, it stays signalled for both the loop check and WaitAny in
    /// ReadFrames.
    /// </summary>
    private readonly ManualResetEvent stopEvent;

    private readonly Thread readerThread;

    /// <summary>
    /// Refers to the last written buffer's own pixel array, not a copy; it stays null until the
    /// first frame is written.
    /// </summary>
    private byte[] lastFrameData;
    private long lastFrameIndex;

    private volatile bool isReading;

    private readonly int width;
    private readonly int height;
    private readonly double frameRate;
    private readonly long totalFrameCount;

    public BackgroundFrameReader(string inputPath, string outputPath, int quality)
    {
        if (FFmpegLogger.RegisterFfmpeg() == false)
        {
            throw new Exception(EncryptedResourceLoader.GetString(382301651));
        }

        this.outputPath = outputPath;
        this.quality = quality;

        int decompressionThreadCount = GetDecompressionThreadCount();

        this.decoder = new MediaDecoder(decompressionThreadCount);
        this.decoder.Open(inputPath);
        this.frameRate = this.decoder.GetFrameRate();
        this.width = this.decoder.GetVideoWidth();
        this.height = this.decoder.GetVideoHeight();
        this.totalFrameCount = this.decoder.TotalFrameCount;

        try
        {
            // The luminance calculator takes the last frame index as an int, so counts above
            // int.MaxValue are rejected before the cast below.
            if (this.decoder.TotalFrameCount > int.MaxValue)
            {
                throw new ApplicationException(EncryptedResourceLoader.GetString(382301452));
            }
            this.luminanceCalculator = new cytaRia.Imaging.LuminanceCalculator(0, (int)this.decoder.TotalFrameCount - 1, this.decoder.GetVideoWidth(), this.decoder.GetVideoHeight(), cytaRia.Imaging.BitmapFormat.Bgr24, 3);
            this.recorder = new VideoRecorder(outputPath, this.decoder.GetVideoWidth(), this.decoder.GetVideoHeight(), this.decoder.GetFrameRate(), this.decoder.HasAudio(), this.decoder.GetAudioChannelCount(), this.decoder.GetAudioSampleRate(), this.decoder.GetAudioBytesPerSample(), quality, this.luminanceCalculator);
        }
        catch
        {
            // A throwing constructor returns no object that could be disposed later, so the
            // already opened decoder is released here.
            this.decoder.Dispose();

            throw;
        }

        // Six buffers are made. Each has decoder-sized frame data, a scratch array sized by the
        // video track's GetDeviceId value, and two audio arrays that are zero-length when there is
        // no audio track.
        for (int i = 0; i < 3 * 2; i++)
        {
            var item = new FrameBuffer
            {
                frameData        = new byte[this.decoder.GetVideoFrameBufferSize()],
                scratchBuffer    = new byte[this.recorder.GetVideoTrack().GetDeviceId()],
                compressedBuffer = new byte[this.recorder.GetAudioTrack()?.GetSourceCount() ?? 0],
                outputBuffer     = new byte[this.recorder.GetAudioTrack()?.GetSourceCount() ?? 0]
            };

            this.freeFrames.Enqueue(item);
        }

        this.frameReadyEvent = new AutoResetEvent(false);
        this.frameFreedEvent = new AutoResetEvent(false);
        this.stopEvent = new ManualResetEvent(false);

        this.readerThread = new Thread(this.ReadFrames)
        {
            IsBackground = true,
            Name = EncryptedResourceLoader.GetString(382301479),
            Priority = ThreadPriority.AboveNormal
        };

        // Set before Start so ConvertNextFrame cannot see false, and report end of input, before
        // the reader has run.
        this.isReading = true;
        this.readerThread.Start();
    }

    /// <summary>
    /// For example, 1–2 processors give 1 thread, 3–5 give 2, 6–7 give 3 and 8 or more give 4.
    /// </summary>
    private static int GetDecompressionThreadCount()
    {
        int numberOfProcessors = Environment.ProcessorCount;

        if (numberOfProcessors <= 2)
        {
            return 1;
        }
        else if (numberOfProcessors <= 5)
        {
            return 2;
        }
        else if (numberOfProcessors <= 7)
        {
            return 3;
        }
        else
        {
            return 4;
        }
    }

    public void Dispose()
    {
        // Signalled first so the reader leaves WaitAny or its loop check; the events are disposed
        // only after the join call returns.
        this.stopEvent.Set();

        ThreadHelper.JoinOrAbort(this.readerThread, TimeSpan.FromSeconds(1.0));

        this.frameFreedEvent.Dispose();
        this.frameReadyEvent.Dispose();
        this.stopEvent.Dispose();

        this.decoder.Dispose();
        this.recorder.Dispose();
    }

    public int GetFrameWidth()
    {
        return this.width;
    }

    public int GetFrameHeight()
    {
        return this.height;
    }

    public double GetFrameRate()
    {
        return this.frameRate;
    }

    public long TotalFrameCount
    {
        get
        {
            return this.totalFrameCount;
        }
    }

    [SpecialName]
    public long GetBufferedFrames()
    {
        // The lock is the one ConvertNextFrame writes under, so a 64-bit read cannot be torn on
        // 32-bit platforms.
        lock (this.syncRoot)
        {
            return this.lastFrameIndex;
        }
    }

    /// <summary>
    /// Copies the last written frame, BGR24, row by row into memory with the given stride; before
    /// the first frame nothing is copied.
    /// </summary>
    public void SeekToFrame(IntPtr destination, int stride)
    {
        lock (this.syncRoot)
        {
            if (this.lastFrameData == null)
            {
                return;
            }
            // Source rows are packed while destination rows start every stride bytes; for width
            // 640, row 2 is read from offset 3840 and written at destination + 2 * stride.
            int rowLength = this.width * 3;
            for (int y = 0; y < this.height; y++)
            {
                Marshal.Copy(this.lastFrameData, y * rowLength, destination + y * stride, rowLength);
            }
        }
    }

    /// <summary>
    /// Returns false only once the reader has stopped and no ready frame remains. A 100 ms wait
    /// with nothing ready also returns true, so true means keep calling, not that a frame was
    /// written.
    /// </summary>
    public bool ConvertNextFrame()
    {
        FrameBuffer frame;

        while (true)
        {
            if (this.isReading == false && this.readyFrames.IsEmpty)
            {
                return false;
            }

            if (this.readyFrames.TryDequeue(out frame))
            {
                break;
            }

            if (this.frameReadyEvent.WaitOne(100) == false)
            {
                return this.isReading || !this.readyFrames.IsEmpty;
            }
        }

        // Decode or background encode failures travel in the buffer and are rethrown here, on the
        // caller's thread.
        if (frame.error != null)
        {
            throw frame.error;
        }

        this.luminanceCalculator?.Add(frame.frameData);
        frame.Encode(this.recorder.GetVideoTrack(), this.recorder.GetAudioTrack());

        this.recorder.WriteFrame(frame.scratchBuffer, frame.encodedLength, frame.outputBuffer, frame.outputLength, frame.frameTime);

        lock (this.syncRoot)
        {
            this.lastFrameIndex = frame.frameIndex;
            this.lastFrameData = frame.frameData;
        }

        // FrameBuffer is a struct, so the copy queued here carries isEncoded as true; the reader
        // clears it on reuse.
        this.freeFrames.Enqueue(frame);
        this.frameFreedEvent.Set();

        return true;
    }

    private void ReadFrames()
    {
        try
        {
            // Index 0 is the freed event and index 1 the stop event; WaitAny returning 1 ends the
            // thread.
            var handles = new WaitHandle[]
            {
                this.frameFreedEvent,
                this.stopEvent
            };

            // The reader's own video session and audio stream are created the first time it
            // encodes and then reused.
            ProcessingSession session = null;
            StreamDecoderAdapter audioStream = null;

            while (this.stopEvent.WaitOne(0) == false)
            {
                FrameBuffer frame;

                while (this.freeFrames.TryDequeue(out frame) == false)
                {
                    if (WaitHandle.WaitAny(handles) == 1)
                    {
                        return;
                    }
                }

                try
                {
                    if (this.decoder.ReadNextFrame(frame.frameData, frame.compressedBuffer, out frame.compressedLength) == false)
                    {
                        return;
                    }
                    frame.frameIndex = this.decoder.GetDecodedFrameCount();
                    frame.frameTime = this.decoder.Elapsed;
                    // Needed because a reused buffer still has isEncoded true from its last pass
                    // through ConvertNextFrame.
                    frame.isEncoded = false;
                    frame.error = null;

                    // The reader also encodes when free buffers are no more than ready ones. With
                    // one buffer in hand, three ready and two free it encodes; with none ready and
                    // five free it leaves encoding to the consumer.
                    if (this.freeFrames.Count <= this.readyFrames.Count)
                    {
                        if (session == null)
                        {
                            session = this.recorder.CreateVideoTrack(false);
                            audioStream = this.recorder.CreateAudioTrack();
                        }
                        frame.Encode(session, audioStream);
                    }
                }
                catch (Exception e)
                {
                    frame.error = e;
                }

                this.readyFrames.Enqueue(frame);
                this.frameReadyEvent.Set();
            }
        }
        catch (Exception e)
        {
            Trace.TraceWarning(EncryptedResourceLoader.GetString(382301506) + e.Message);
        }
        finally
        {
            // Runs on every exit path; the event wakes a waiting consumer so it sees isReading
            // false.
            this.isReading = false;

            this.frameReadyEvent.Set();
        }
    }

    private struct FrameBuffer
    {
        public long frameIndex;
        public TimeSpan frameTime;

        public byte[] frameData;
        public byte[] scratchBuffer;
        public int encodedLength;

        public byte[] compressedBuffer;
        public int compressedLength;

        public byte[] outputBuffer;
        public int outputLength;

        public bool isEncoded;
        public Exception error;

        public void Encode(ProcessingSession session, StreamDecoderAdapter audioStream)
        {
            if (this.isEncoded)
            {
                return;
            }

            this.encodedLength = session.Process(this.frameData, this.scratchBuffer);
            this.outputLength = audioStream?.ReadBlock(this.compressedBuffer, this.compressedLength, this.outputBuffer) ?? 0;

            this.isEncoded = true;
        }
    }
}
