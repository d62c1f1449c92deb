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
  private SkeletonIndexTable indexTable;
  private TimeSpanTable timeTable;
  private int currentRow;
  private int currentColumn;
  private int nextBatchIndex;
  private readonly SampleIndex sampleIndex = new SampleIndex();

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

  public void WriteRecord(Record record)
  {
    object[] arguments = new object[] { this, record };
    ResourceProvider.GetStore().vy(ResourceProvider.GetResourceStream(), "pn,.0]Y2%o", arguments);
  }

  public void WriteEntries(SerializedEntries entries)
  {
    object[] arguments = new object[] { this, entries };
    ResourceProvider.GetStore().vy(ResourceProvider.GetResourceStream(), "T;&p/]Y2%o", arguments);
  }

  public int BeginBatch()
  {
    if (this.indexTable == null)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322491618));
    }

    // currentRow is -1 between batches; a value of zero or more means a batch is still open.
    if (this.currentRow >= 0)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322491552));
    }

    // The tag doubles as the batch number, so each batch gets the previous number plus one.
    this.indexTable.SetTag(this.indexTable.GetTag() + 1);
    this.currentRow = 0;
    return this.indexTable.GetTag();
  }

  public int EndBatch()
  {
    if (this.currentRow < 0)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322491584));
    }

    if (this.currentColumn >= 0)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322490199));
    }

    // Every row of the table must have been written before the tables are serialised.
    if (this.currentRow != this.indexTable.GetRowCount())
    {
      throw new InvalidOperationException(StringLookup.rd(-1322490238));
    }

    this.indexTable.Serialize(this.writer);
    this.timeTable.Serialize(this.writer);
    // Batch size recorded as the data end plus both table sizes, which keeps GetPosition in step
    // with what was written.
    this.sampleIndex.Append(this.indexTable.GetLastIndex() + this.indexTable.GetByteOffset() + this.timeTable.GetTotalSize());
    this.currentRow = -1;
    this.nextBatchIndex = this.indexTable.GetTag() + 1;
    return this.indexTable.GetTag();
  }

  public void BeginRow(int row)
  {
    if (this.currentRow < 0)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322491584));
    }

    if (this.currentColumn >= 0)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322490124));
    }

    // Rows must be written strictly in order, starting at 0.
    if (row != this.currentRow)
    {
      throw new ArgumentException(string.Format(StringLookup.rd(-1322490324), this.currentRow, row), StringLookup.rd(-1322490368));
    }

    if (row >= this.indexTable.GetRowCount())
    {
      throw new ArgumentException(string.Format(StringLookup.rd(-1322490345), this.indexTable.GetRowCount(), row), StringLookup.rd(-1322490288));
    }

    this.currentColumn = 0;
  }

  public void EndRow()
  {
    if (this.currentRow < 0)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322491584));
    }

    if (this.currentColumn < 0)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322489945));
    }

    // A row closes only after every one of its cells has been written.
    if (this.currentColumn != this.indexTable.GetRowLength(this.currentRow))
    {
      throw new InvalidOperationException(StringLookup.rd(-1322489975));
    }

    this.currentColumn = -1;
    this.currentRow++;
  }

  public void SetTime(int column, TimeSpan time)
  {
    if (this.currentRow < 0)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322491584));
    }

    if (this.currentColumn < 0)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322489945));
    }

    if (column < 0 || column >= this.timeTable.GetColumnCount(this.currentRow))
    {
      throw new ArgumentException(string.Format(StringLookup.rd(-1322489864), this.currentRow, this.timeTable.GetColumnCount(this.currentRow), column), StringLookup.rd(-1322490064));
    }

    this.timeTable.SetValue(this.currentRow, column, new TimeSpan?(time));
  }

  public void WriteCell(int column, byte[] buffer, int offset, int count)
  {
    if (this.currentRow < 0)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322491584));
    }

    if (this.currentColumn < 0)
    {
      throw new InvalidOperationException(StringLookup.rd(-1322489945));
    }

    // Cells go in column order too, with no gaps; the column counter advances with each write.
    if (this.currentColumn != column)
    {
      throw new ArgumentException(string.Format(StringLookup.rd(-1322490105), this.currentColumn, column), StringLookup.rd(-1322489990));
    }

    if (column >= this.indexTable.GetRowLength(this.currentRow))
    {
      throw new ArgumentException(string.Format(StringLookup.rd(-1322489864), this.currentRow, this.indexTable.GetRowLength(this.currentRow), column), StringLookup.rd(-1322489999));
    }

    // A negative count means the rest of the buffer from offset; e.g. a 100-byte buffer at offset
    // 40 writes 60 bytes.
    if (count < 0)
    {
      count = buffer.Length - offset;
    }

    this.stream.Write(buffer, offset, count);
    this.indexTable.SetValue(this.currentRow, this.currentColumn++, count);
  }

  public long GetPosition()
  {
    if (this.indexTable == null)
    {
      // Before any index table exists the raw stream position is used; after that the summed batch
      // sizes are.
      return this.stream.Position;
    }

    return this.sampleIndex.GetTotalLength();
  }

  public int GetAverageSampleLength()
  {
    return this.sampleIndex.GetAverageSampleLength();
  }

  public int GetNextBatchIndex()
  {
    return this.nextBatchIndex;
  }
}
