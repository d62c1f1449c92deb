using cytaRia;
using zalleLixSkeletonModels;
using System;
using System.IO;

/// <summary>
/// Reads the archive sections once on construction, then loads one frame block at a time into a
/// single reused buffer.
/// </summary>
internal sealed class FrameReader : IFrameSession, IDisposable
{
    private readonly Stream stream;
    private readonly FrameReader.BlockBuffer buffer;
    private BinaryReader reader;
    private readonly FileHeader header = new FileHeader();
    private readonly Int64Triple offsets = new Int64Triple();
    private readonly SampleIndex sampleIndex = new SampleIndex();
    private readonly Record record = new Record();
    private readonly SerializedEntries entries = new SerializedEntries();

    public FrameReader(Stream stream, bool verify = true)
    {
        this.stream = stream;
        // The reader leaves the stream open. Dispose closes the stream separately.
        this.reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true);
        // The header is read first because its version decides how the offsets, record and entries
        // are read.
        this.ReadHeader();
        bool flag = this.header.Version() == 2;
        this.ReadOffsets(flag, verify);
        this.ReadSampleIndex();
        this.ReadRecord(flag, verify);
        this.ReadEntries(flag, verify);
        // The buffer is sized from the largest sample, so every frame fits the same array. This
        // needs the sample index and record read beforehand.
        this.buffer = new FrameReader.BlockBuffer(this.GetVideoFrame(), this.sampleIndex.GetMaxSampleSize());
    }

    public IVideoFrame GetVideoFrame()
    {
        return this.record;
    }

    public ISkeletonBatch GetSkeletonFrames()
    {
        return this.entries;
    }

    public int GetFrameCount()
    {
        return this.sampleIndex.GetSampleCount();
    }

    public int GetIndexCount()
    {
        return this.sampleIndex.GetMaxSampleSize();
    }

    public int GetIndexSize()
    {
        return this.sampleIndex.GetAverageSampleLength();
    }

    public Guid GetFileId()
    {
        return this.header.FileId();
    }

    public DateTime GetTimestamp()
    {
        return this.header.Timestamp();
    }

    private void ReadHeader()
    {
        ResourceProvider.GetStore().vy(ResourceProvider.GetResourceStream(), ";QIC@]Y2%o", new object[]
        {
            this
        });
    }

    private void ReadOffsets(bool isVersion2, bool verify)
    {
        ResourceProvider.GetStore().vy(ResourceProvider.GetResourceStream(), "8Z')2]Y2%o", new object[]
        {
            this,
            isVersion2,
            verify
        });
    }

    private void ReadSampleIndex()
    {
        ResourceProvider.GetStore().vy(ResourceProvider.GetResourceStream(), ":SbS6]Y2%o", new object[]
        {
            this
        });
    }

    private void ReadRecord(bool isVersion2, bool verify)
    {
        ResourceProvider.GetStore().vy(ResourceProvider.GetResourceStream(), "qN8A$]Y2%o", new object[]
        {
            this,
            isVersion2,
            verify
        });
    }

    private void ReadEntries(bool isVersion2, bool verify)
    {
        ResourceProvider.GetStore().vy(ResourceProvider.GetResourceStream(), "pmAY)]Y2%o", new object[]
        {
            this,
            isVersion2,
            verify
        });
    }

    public IFrameReader GetCurrentFrame()
    {
        return this.buffer;
    }

    /// <summary>
    /// An out-of-range index invalidates the buffer but stores -1 or the frame count as its
    /// position. Stepping forward or backward from there then lands back at the first or last
    /// frame.
    /// </summary>
    public bool IsFrameReady(int index)
    {
        bool result;
        bool flag = index < 0;
        if (flag)
        {
            this.buffer.Invalidate(-1);
            result = false;
        }
        else if (index >= this.GetFrameCount())
        {
            this.buffer.Invalidate(this.GetFrameCount());
            result = false;
        }
        else
        {
            // The size and stream offset of the frame's block come from the sample index.
            this.sampleIndex.Locate(index, out int size, out long offset);
            this.buffer.LoadBlock(this.stream, this.reader, index, size, offset);
            result = this.buffer.IsValid();
        }
        return result;
    }

    /// <summary>
    /// Seeking is relative to the buffer's current frame index, which GetLength returns.
    /// </summary>
    public bool SeekFrameForward()
    {
        return this.IsFrameReady(this.buffer.GetLength() + 1);
    }

    public bool SeekFrameBackward()
    {
        return this.IsFrameReady(this.buffer.GetLength() - 1);
    }

    public void Dispose()
    {
        bool flag = this.reader != null;
        if (flag)
        {
            this.reader.Dispose();
            this.reader = null;
        }
        // The stream is disposed on every call, even when the reader was already released.
        this.stream.Dispose();
    }

    private sealed class BlockBuffer : IFrameReader
    {
        private readonly SkeletonIndexTable indexTable;
        private readonly TimeSpanTable timeSpanTable;
        private bool valid;
        private int frameIndex;
        private byte[] bytes;
        private IOException error;

        public BlockBuffer(IVideoFrame videoFrame, int maxSize)
        {
            this.indexTable = new SkeletonIndexTable(videoFrame);
            this.timeSpanTable = new TimeSpanTable(videoFrame);
            // The payload array excludes the sizes of the index and time-span tables and is
            // clamped at zero.
            this.SetBytes(new byte[Math.Max(maxSize - this.indexTable.GetByteOffset() - this.timeSpanTable.GetTotalSize(), 0)]);
            this.SetFrameIndex(-1);
            this.SetValid(false);
        }

        public bool IsValid()
        {
            return this.valid;
        }

        private void SetValid(bool value)
        {
            this.valid = value;
        }

        public int GetLength()
        {
            return this.frameIndex;
        }

        private void SetFrameIndex(int value)
        {
            this.frameIndex = value;
        }

        public byte[] GetBytes()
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

        public void Locate(int first, int second, out int offset, out int length)
        {
            this.indexTable.LocateEntry(first, second, out offset, out length);
        }

        public TimeSpan? GetTimeSpan(int first, int second)
        {
            return this.timeSpanTable.GetValue(first, second);
        }

        public void LoadBlock(Stream stream, BinaryReader reader, int index, int size, long position)
        {
            int num;
            int num2;
            // The frame index is recorded before reading, so it holds even when loading fails.
            this.SetFrameIndex(index);
            try
            {
                stream.Position = position;
                num = this.indexTable.GetByteOffset();
                num2 = this.timeSpanTable.GetTotalSize();
                // Payload length is the block size minus both table sizes. For example, size 1000
                // with tables of 40 and 16 leaves 944 bytes.
                int num3 = size - num - num2;
                bool flag = num3 > this.GetBytes().Length || num3 < 0;
                if (flag)
                {
                    throw new CorruptDataException();
                }
                // A single Read call must return the full length. A short read counts as corrupt.
                bool flag2 = stream.Read(this.GetBytes(), 0, num3) != num3;
                if (flag2)
                {
                    throw new CorruptDataException();
                }
                // The tables follow the payload and are read through the reader sharing the stream
                // position. The index table's last index must equal the payload length.
                this.indexTable.Deserialize(reader);
                bool flag3 = this.indexTable.GetLastIndex() != num3;
                if (flag3)
                {
                    throw new CorruptDataException();
                }
                this.timeSpanTable.Deserialize(reader);
                this.SetError(null);
                this.SetValid(true);
            }
            catch (IOException exception)
            {
                this.SetError(exception);
                this.SetValid(false);
                return;
            }
        }

        public void Invalidate(int index)
        {
            this.SetFrameIndex(index);
            this.SetValid(false);
            this.SetError(null);
        }
    }
}
