/*
 * Opens a recorded frame file and gives both random and stepwise access to its frames. The
 * constructor parses the header, the offset table, the frame index, the recording description and,
 * for channel 2, the statistics, then sizes one reusable BlockBuffer. IsFrameAvailable finds a
 * frame through the index and loads it into that buffer, which callers read through GetFrameData.
 * The buffer's current frame index is the shared cursor that IsOpen and IsRecording step from.
 */
using cytaRia;
using System;
using System.IO;

internal sealed class FrameReader : IFrameSource, IDisposable
{
    private readonly Stream stream;
    private readonly FrameReader.BlockBuffer buffer;
    private BinaryReader reader;
    private readonly RecordingHeader header = new RecordingHeader();
    private readonly TimingHeader offsets = new TimingHeader();
    private readonly FrameIndex sampleIndex = new FrameIndex();
    private readonly CaptureMetadata record = new CaptureMetadata();
    private readonly ItemSet entries = new ItemSet();

    public FrameReader(Stream stream, bool verify = true)
    {
        this.stream = stream;
        // The reader leaves the stream open when it is disposed, so Dispose closes the stream
        // separately.
        this.reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true);
        this.ReadHeader();
        // Channel 2 selects the layout that has a statistics section; ReadHeader accepts only 1 or
        // 2.
        bool isVersion2 = this.header.GetChannel() == 2;
        this.ReadOffsets(isVersion2, verify);
        // The index must load before the record, because the check in ReadRecord compares against
        // the index's start offset.
        this.ReadSampleIndex();
        this.ReadRecord(isVersion2, verify);
        this.ReadEntries(isVersion2, verify);
        // The buffer is built last because it needs the recording info and the largest frame size
        // from the index.
        this.buffer = new FrameReader.BlockBuffer(this.GetRecordingInfo(), this.sampleIndex.GetMaxFrameSize());
    }

    public IRecordingInfo GetRecordingInfo()
    {
        return this.record;
    }

    public IFrameListProvider GetFrameReader()
    {
        return this.entries;
    }

    public int FrameCount
    {
        get { return this.sampleIndex.FrameCount; }
    }

    /// <summary>
    /// Returns the index's largest frame size, not a count.
    /// </summary>
    public int GetIndexCount()
    {
        return this.sampleIndex.GetMaxFrameSize();
    }

    public int GetIndexSize()
    {
        return this.sampleIndex.GetAverageFrameSize();
    }

    public Guid GetFileId()
    {
        return this.header.GetSessionId();
    }

    public DateTime GetCaptureTime()
    {
        return this.header.GetStartTime();
    }

    /// <summary>
    /// File layout (FrameStreamWriter): header, recording description, the frame blocks, the frame index, the
    /// statistics, and last the fixed-size table of where the description, index and statistics start.
    /// Version 1 files have no statistics section.
    /// </summary>
    private void ReadHeader()
    {
        // A file too short for the header (an empty one) is no recording either.
        try
        {
            this.header.LoadState(this.reader);
        }
        catch (EndOfStreamException)
        {
            throw new InvalidFrameException();
        }
        if (this.header.GetChannel() != 1 && this.header.GetChannel() != 2)
        {
            throw new InvalidFrameException();
        }
    }

    /// <summary>
    /// The offsets table closes the file, so a truncated file fails here. Verifying also checks that
    /// the sections lie in order inside the file.
    /// </summary>
    private void ReadOffsets(bool isVersion2, bool verify)
    {
        this.stream.Seek(-TimingHeader.GetByteSize(), SeekOrigin.End);
        this.offsets.LoadState(this.reader);
        // Without verify, the offsets are used as read, and later seeks go wherever they point.
        if (verify && !(0 <= this.offsets.GetDescriptionOffset()
                        && this.offsets.GetDescriptionOffset() <= this.offsets.GetSampleIndexOffset()
                        && this.offsets.GetSampleIndexOffset() <= this.offsets.GetStatisticsOffset()
                        && this.offsets.GetStatisticsOffset() <= this.stream.Length - TimingHeader.GetByteSize()))
        {
            throw new InvalidFrameException();
        }
    }

    private void ReadSampleIndex()
    {
        this.stream.Position = this.offsets.GetSampleIndexOffset();
        this.sampleIndex.LoadState(this.reader);
    }

    /// <summary>
    /// Verifying checks that the frames start right after the description.
    /// </summary>
    private void ReadRecord(bool isVersion2, bool verify)
    {
        this.stream.Position = this.offsets.GetDescriptionOffset();
        this.record.LoadState(this.reader);
        if (verify && this.stream.Position != this.sampleIndex.GetStartOffset())
        {
            throw new InvalidFrameException();
        }
    }

    /// <summary>
    /// Verifying checks that the statistics end where the offsets table starts.
    /// </summary>
    private void ReadEntries(bool isVersion2, bool verify)
    {
        if (!isVersion2)
        {
            return;
        }
        this.stream.Position = this.offsets.GetStatisticsOffset();
        this.entries.LoadState(this.reader);
        if (verify && this.stream.Position != this.stream.Length - TimingHeader.GetByteSize())
        {
            throw new InvalidFrameException();
        }
    }

    public ITimedDataReader GetFrameData()
    {
        return this.buffer;
    }

    public bool IsFrameAvailable(int index)
    {
        bool result;
        bool beforeStart = index < 0;
        if (beforeStart)
        {
            // A request out of range parks the cursor just past the edge, so the next step moves
            // back onto a real frame. With 10 frames, IsOpen from frame 9 asks for 10, which sets
            // the cursor to 10 and returns false; IsRecording then asks for 9.
            this.buffer.Invalidate(-1);
            result = false;
        }
        else if (index >= this.FrameCount)
        {
            this.buffer.Invalidate(this.FrameCount);
            result = false;
        }
        else
        {
            this.sampleIndex.GetFrame(index, out int size, out long offset);
            // Success is read back from IsReady, because LoadBlock records a failure instead of
            // throwing it.
            this.buffer.LoadBlock(this.stream, this.reader, index, size, offset);
            result = this.buffer.IsReady();
        }
        return result;
    }

    /// <summary>
    /// Stepping is relative to the buffer's current frame index, which GetSampleCount returns: IsOpen steps
    /// forward, IsRecording backward.
    /// </summary>
    public bool IsOpen()
    {
        // The buffer starts at -1, so the first IsOpen loads frame 0.
        return this.IsFrameAvailable(this.buffer.GetSampleCount() + 1);
    }

    public bool IsRecording()
    {
        return this.IsFrameAvailable(this.buffer.GetSampleCount() - 1);
    }

    public void Dispose()
    {
        bool isOpen = this.reader != null;
        if (isOpen)
        {
            this.reader.Dispose();
            this.reader = null;
        }
        this.stream.Dispose();
    }

    /// <summary>
    /// Holds the single frame that is loaded: its payload bytes plus its per-frame index and
    /// time-span tables. Its state is the frame index, a valid flag and the last IOException. A
    /// failed load leaves valid false and the error set instead of throwing.
    /// </summary>
    private sealed class BlockBuffer : ITimedDataReader
    {
        private readonly StreamIndex indexTable;
        private readonly TimeSpanTable timeSpanTable;
        private bool valid;
        private int frameIndex;
        private byte[] bytes;
        private IOException error;

        public BlockBuffer(IRecordingInfo videoFrame, int maxSize)
        {
            this.indexTable = new StreamIndex(videoFrame);
            this.timeSpanTable = new TimeSpanTable(videoFrame);
            // Each block stores both tables at fixed sizes, so the largest payload is the largest
            // frame minus both tables, and negative results clamp to 0. A largest frame of 1000
            // bytes with tables of 40 and 24 bytes gives a 936-byte buffer.
            this.SetBytes(new byte[Math.Max(maxSize - this.indexTable.GetByteOffset() - this.timeSpanTable.GetTotalSize(), 0)]);
            this.SetFrameIndex(-1);
            this.SetValid(false);
        }

        public bool IsReady()
        {
            return this.valid;
        }

        private void SetValid(bool value)
        {
            this.valid = value;
        }

        public int GetSampleCount()
        {
            return this.frameIndex;
        }

        private void SetFrameIndex(int value)
        {
            this.frameIndex = value;
        }

        public byte[] GetRawData()
        {
            return this.bytes;
        }

        private void SetBytes(byte[] value)
        {
            this.bytes = value;
        }

        public IOException GetError()
        {
            return this.error;
        }

        private void SetError(IOException value)
        {
            this.error = value;
        }

        public void GetRange(int first, int second, out int length, out int offset)
        {
            this.indexTable.ComputeOffset(first, second, out length, out offset);
        }

        public TimeSpan? GetTimestamp(int first, int second)
        {
            return this.timeSpanTable.GetValue(first, second);
        }

        public void LoadBlock(Stream stream, BinaryReader reader, int index, int size, long position)
        {
            int indexTableSize;
            int timeSpanTableSize;
            // The cursor moves before the load, so a frame that fails to load still becomes the
            // position that stepping continues from.
            this.SetFrameIndex(index);
            try
            {
                stream.Position = position;
                indexTableSize = this.indexTable.GetByteOffset();
                timeSpanTableSize = this.timeSpanTable.GetTotalSize();
                // A frame's size covers the payload and both tables. The tables follow the payload
                // in the stream and are read next through reader.
                int payloadLength = size - indexTableSize - timeSpanTableSize;
                // A length above the buffer would overflow it, and a negative one means the size
                // is smaller than the two tables.
                bool lengthOutOfRange = payloadLength > this.GetRawData().Length || payloadLength < 0;
                if (lengthOutOfRange)
                {
                    throw new InvalidFrameException();
                }
                // Only the first payloadLength bytes belong to this frame, because the array is
                // reused and keeps older bytes after them.
                bool shortRead = stream.Read(this.GetRawData(), 0, payloadLength) != payloadLength;
                if (shortRead)
                {
                    throw new InvalidFrameException();
                }
                this.indexTable.LoadState(reader);
                // The index table's total must equal the length of the payload just read, which
                // ties the two together.
                bool sizeMismatch = this.indexTable.ComputeTotalSize() != payloadLength;
                if (sizeMismatch)
                {
                    throw new InvalidFrameException();
                }
                this.timeSpanTable.LoadState(reader);
                this.SetError(null);
                this.SetValid(true);
            }
            catch (IOException exception)
            {
                // Only IOException is caught here, and the error stays readable through GetError
                // until the next successful load or Invalidate.
                this.SetError(exception);
                this.SetValid(false);
                return;
            }
        }

        public void Invalidate(int index)
        {
            this.SetFrameIndex(index);
            this.SetValid(false);
            // Clears the error so that an out-of-range position does not report an older failure.
            this.SetError(null);
        }
    }
}
