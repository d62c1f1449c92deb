using System;
using System.IO;
using cytaRia;

/// <summary>
/// Writes cells row by row into batches; each batch ends with its index and time tables and a
/// running sample index of the batch sizes.
/// </summary>
sealed class FrameStreamWriter : IDisposable
{
  private readonly Stream stream;
  private BinaryWriter writer;
  private StreamIndex indexTable;
  private TimeSpanTable timeTable;
  private int currentRow;
  private int currentColumn;
  private int nextBatchIndex;
  private readonly FrameIndex sampleIndex = new FrameIndex();
  private readonly TimingHeader offsets = new TimingHeader();

  public FrameStreamWriter(Stream stream)
  {
    this.stream = stream;
    // The writer leaves the stream open, so Dispose has to close the stream itself after the
    // writer.
    this.writer = new BinaryWriter(stream, MemoryStreamBag.DefaultEncoding, true);
  }

  public void Dispose()
  {
    if (this.writer != null)
    {
      this.writer.Dispose();
      this.writer = null;
    }

    this.stream.Dispose();
  }

  public Stream GetStream()
  {
    return this.stream;
  }

  /// <summary>
  /// Writes the file header (version 2, a new file id, the start time) and the recording's description; the frames
  /// follow. The description fixes the shape of every frame's index and time tables.
  /// </summary>
  public void WriteHeader(CaptureMetadata record)
  {
    RecordingHeader header = new RecordingHeader();
    header.SetChannel(2);
    header.SetSessionId(Guid.NewGuid());
    header.SetStartTime(DateTime.Now);
    header.SaveState(this.writer);
    this.offsets.SetDescriptionOffset(this.stream.Position);
    record.SaveState(this.writer);

    this.indexTable = new StreamIndex(record);
    this.indexTable.FrameIndex = -1;
    this.timeTable = new TimeSpanTable(record);
    this.currentRow = -1;
    this.currentColumn = -1;
    this.sampleIndex.SetStartOffset(this.stream.Position);
  }

  /// <summary>
  /// Closes the file: the frame index, the statistics, then the fixed-size table of where the description
  /// (DescriptionOffset), the index (SampleIndexOffset) and the statistics (StatisticsOffset) start, which the reader finds at the end.
  /// </summary>
  public void WriteIndex(ItemSet entries)
  {
    if (this.currentRow >= 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322491552));
    }

    this.offsets.SetSampleIndexOffset(this.stream.Position);
    this.sampleIndex.SaveState(this.writer);
    this.offsets.SetStatisticsOffset(this.stream.Position);
    entries.SaveState(this.writer);
    this.offsets.SaveState(this.writer);
    this.writer.Flush();
  }

  public int BeginFrame()
  {
    if (this.indexTable == null)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322491618));
    }

    // currentRow is -1 between batches; a value of zero or more means a batch is still open.
    if (this.currentRow >= 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322491552));
    }

    // The tag doubles as the batch number, so each batch gets the previous number plus one.
    this.indexTable.FrameIndex = this.indexTable.FrameIndex + 1;
    this.currentRow = 0;
    return this.indexTable.FrameIndex;
  }

  public int EndFrame()
  {
    if (this.currentRow < 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322491584));
    }

    if (this.currentColumn >= 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322490199));
    }

    // Every row of the table must have been written before the tables are serialised.
    if (this.currentRow != this.indexTable.GetEntryCount())
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322490238));
    }

    this.indexTable.SaveState(this.writer);
    this.timeTable.SaveState(this.writer);
    // Batch size recorded as the data end plus both table sizes, which keeps GetByteCount in step
    // with what was written.
    this.sampleIndex.AddFrame(this.indexTable.ComputeTotalSize() + this.indexTable.GetByteOffset() + this.timeTable.GetTotalSize());
    this.currentRow = -1;
    this.nextBatchIndex = this.indexTable.FrameIndex + 1;
    return this.indexTable.FrameIndex;
  }

  public void BeginFrameData(int row)
  {
    if (this.currentRow < 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322491584));
    }

    if (this.currentColumn >= 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322490124));
    }

    // Rows must be written strictly in order, starting at 0.
    if (row != this.currentRow)
    {
      throw new ArgumentException(string.Format(EncryptedResourceLoader.GetString(-1322490324), this.currentRow, row), EncryptedResourceLoader.GetString(-1322490368));
    }

    if (row >= this.indexTable.GetEntryCount())
    {
      throw new ArgumentException(string.Format(EncryptedResourceLoader.GetString(-1322490345), this.indexTable.GetEntryCount(), row), EncryptedResourceLoader.GetString(-1322490288));
    }

    this.currentColumn = 0;
  }

  public void EndFrameData()
  {
    if (this.currentRow < 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322491584));
    }

    if (this.currentColumn < 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322489945));
    }

    // A row closes only after every one of its cells has been written.
    if (this.currentColumn != this.indexTable.GetCellCount(this.currentRow))
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322489975));
    }

    this.currentColumn = -1;
    this.currentRow++;
  }

  public void RecordFrameDuration(int column, TimeSpan time)
  {
    if (this.currentRow < 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322491584));
    }

    if (this.currentColumn < 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322489945));
    }

    if (column < 0 || column >= this.timeTable.GetColumnCount(this.currentRow))
    {
      throw new ArgumentException(string.Format(EncryptedResourceLoader.GetString(-1322489864), this.currentRow, this.timeTable.GetColumnCount(this.currentRow), column), EncryptedResourceLoader.GetString(-1322490064));
    }

    this.timeTable.SetValue(this.currentRow, column, new TimeSpan?(time));
  }

  public void WriteFrameBytes(int column, byte[] buffer, int offset, int count)
  {
    if (this.currentRow < 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322491584));
    }

    if (this.currentColumn < 0)
    {
      throw new InvalidOperationException(EncryptedResourceLoader.GetString(-1322489945));
    }

    // Cells go in column order too, with no gaps; the column counter advances with each write.
    if (this.currentColumn != column)
    {
      throw new ArgumentException(string.Format(EncryptedResourceLoader.GetString(-1322490105), this.currentColumn, column), EncryptedResourceLoader.GetString(-1322489990));
    }

    if (column >= this.indexTable.GetCellCount(this.currentRow))
    {
      throw new ArgumentException(string.Format(EncryptedResourceLoader.GetString(-1322489864), this.currentRow, this.indexTable.GetCellCount(this.currentRow), column), EncryptedResourceLoader.GetString(-1322489999));
    }

    // A negative count means the rest of the buffer from offset; e.g. a 100-byte buffer at offset
    // 40 writes 60 bytes.
    if (count < 0)
    {
      count = buffer.Length - offset;
    }

    this.stream.Write(buffer, offset, count);
    this.indexTable.SetCell(this.currentRow, this.currentColumn++, count);
  }

  public long GetByteCount()
  {
    if (this.indexTable == null)
    {
      // Before any index table exists the raw stream position is used; after that the summed batch
      // sizes are.
      return this.stream.Position;
    }

    return this.sampleIndex.GetEndOffset();
  }

  public int GetEntryCount()
  {
    return this.sampleIndex.GetAverageFrameSize();
  }

  public int GetNextFrameIndex()
  {
    return this.nextBatchIndex;
  }
}
