/*
 * Writes an AVI file from frames pushed through VideoStream objects, with optional OpenDML
 * extensions. Callers create and configure streams, then call Open, which builds the whole header
 * in an in-memory buffer with placeholder values, writes it, and starts the first movi list. Each
 * frame then goes through FrameBegin, FrameWrite and FrameEnd, which append one data chunk and
 * record an index entry shared by all streams. When a RIFF block would pass its size budget,
 * BlockClose and BlockOpen start an AVIX block; closing the first block also appends idx1. Dispose
 * writes the OpenDML sub-indexes, closes the last block, and patches the header buffer and every
 * block's sizes back into the file.
 */
namespace cymeRo.AviSharp
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Owns one output file and a memory buffer holding the header. All VideoStream instances share
  /// its file writer, index arrays and block state, so chunks of different streams interleave in
  /// the order they are written.
  /// </summary>
  internal class AviOutput : IDisposable
  {
    /// <summary>
    /// Index entries are kept in arrays of this many. It must stay a power of two, because slots
    /// are found by masking indexEntries with ENTRIES_COUNT - 1.
    /// </summary>
    private const int ENTRIES_COUNT = 1024;
    private const int AVIIF_KEYFRAME = 0x00000010; // this frame is a key frame

    #region struct AviStandartIndexEntry

    /// <summary>
    /// Eight-byte entry of an ix## chunk, written field for field because of Pack = 1. The offset
    /// is relative to the sub-index BaseOffset, and the top bit of Size marks a frame that is not a
    /// key frame; for example, a 1000-byte delta frame stores Size 0x800003E8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct AviStandartIndexEntry
    {
      public AviStandartIndexEntry(int offset, int size, bool isKeyFrame)
      {
        Offset = offset;
        Size = (uint)size;
        if (!isKeyFrame)
          Size |= 0x80000000;
      }
      public int Offset;
      public uint Size;
    }

    #endregion

    #region enum AviFlags

    [Flags]
    private enum AviFlags
    {
      None = 0,
      HasIndex = 0x10,
      IsInterleaved = 0x100,
      WasCaptureFile = 0x10000,
    }

    #endregion

    #region enum AviIndexType

    private enum AviIndexType : byte
    {
      IndexOfIndexes = 0,
      IndexOfChunks = 1,
    }

    #endregion

    #region struct AviStandartIndex

    /// <summary>
    /// Header of an ix## chunk, 32 bytes with Pack = 1. In the file it is followed by EntriesInUse
    /// AviStandartIndexEntry records.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct AviStandartIndex
    {
      public int Fourcc;
      public int Size;
      public short LongsPerEntry;
      public byte IndexSubType;
      public AviIndexType IndexType;
      public int EntriesInUse;
      public int ChunkId;
      public long BaseOffset;
#pragma warning disable 169
      public readonly int Reserved;
#pragma warning restore 169
    }

    #endregion

    #region struct AviStreamHeader

    /// <summary>
    /// Payload of a strh chunk. VideoStream keeps one, and Dispose rewrites it into the header
    /// buffer after writing frames has updated Length and SuggestedBufferSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct AviStreamHeader
    {
      public int FourccType;
      public int FourccHandler;
      public uint Flags;
      public short Priority;
      public short Language;
      public int InitialFrames;
      public int Scale;
      public int Rate;
      public int Start;
      public int Length;
      public int SuggestedBufferSize;
      public int Quality;
      public int SampleSize;
      public short FrameLeft;
      public short FrameTop;
      public short FrameRight;
      public short FrameBottom;
    }

    #endregion

    #region BlockInfo

    /// <summary>
    /// File positions and final lengths of one RIFF block and its movi list. BlockClose fills in
    /// the lengths, and Dispose writes them over the placeholder sizes that BlockOpen wrote.
    /// </summary>
    private class BlockInfo
    {
      public long PositionOfRiffChunk;
      public long PositionOfMoviChunk;
      public int LengthOfRiffChunk;
      public int LengthMoviChunk;
    }

    #endregion

    #region struct AviSuperIndex

    /// <summary>
    /// Header of the indx chunk, 32 bytes with Pack = 1. Open writes it with ChunkType Junk as a
    /// reserved slot, and Dispose overwrites it in place with the real Avi2Index header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct AviSuperIndex
    {
      public ChunkType ChunkType;
      public int Size;
      public short LongsPerEntry;
      public byte IndexSubType;
      public AviIndexType IndexType;
      public int EntriesInUse;
      public int ChunkId;
#pragma warning disable 169
      public readonly int Reserved1;
      public readonly int Reserved2;
      public readonly int Reserved3;
#pragma warning restore 169
    }

    #endregion

    #region struct AviSuperIndexEntry

    /// <summary>
    /// Sixteen-byte superindex slot pointing at one ix## chunk: its absolute file offset, its size
    /// including the chunk header, and the frames or samples it covers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct AviSuperIndexEntry
    {
      public long Offset;
      public int Size;
      public int Duration;
    }

    #endregion

    #region Indexing

    #region class IndexEntryInfo

    /// <summary>
    /// In-memory record of one written chunk of any stream. Offset is the file position of the
    /// chunk header, not of its data.
    /// </summary>
    private class IndexEntryInfo
    {
      public long Offset;
      public int Id;
      public int Length;
      public bool IsKeyFrame;
    } 

    #endregion

    #region Fields

    private readonly BinaryMemoryWriter headerWriter = new BinaryMemoryWriter();
    private readonly List<BlockInfo> blockList = new List<BlockInfo>();
    /// <summary>
    /// Superindex slots reserved per stream in the header. WriteIndexAVI2 throws if a stream needs
    /// more ix## chunks than this.
    /// </summary>
    private int superIndexLimit = 256;
    /// <summary>
    /// Largest number of entries in one ix## chunk. CalcBlockSize starts from this value and lowers
    /// it until every block's offsets fit in 32 bits.
    /// </summary>
    private int subIndexLimit = 8192;
    /// <summary>
    /// Entries of all streams in write order, stored in ENTRIES_COUNT-sized arrays; only the first
    /// indexEntries slots overall hold live data.
    /// </summary>
    private List<IndexEntryInfo[]> indexList = new List<IndexEntryInfo[]>();
    private int indexEntries;
    /// <summary>
    /// Running estimate of the index bytes that will follow the data. It is recomputed for each
    /// chunk to feed the FAT32 size check.
    /// </summary>
    private long indexSize;

    #endregion

    #region class StreamInfo

    /// <summary>
    /// Per-stream bookkeeping, kept in streamList at the same position as the stream's index.
    /// </summary>
    private class StreamInfo
    {
      public VideoStream Stream;
      /// <summary>
      /// Largest gap seen between consecutive chunk start positions of this stream. It is used to
      /// estimate how many ix## chunks the index will need.
      /// </summary>
      public long LargestPosDelta;
      public long FirstChunkPos;
      public long LastChunkPos;
      public int ChunkCount;
      /// <summary>
      /// Four-byte chunk id such as 00db or 01dc, built in Open. It tags the stream's data chunks
      /// and selects the stream's entries from indexList.
      /// </summary>
      public int ChunkID;
      /// <summary>
      /// Header-buffer positions of the stream's strh chunk and of its reserved indx slot; Dispose
      /// uses them to rewrite both.
      /// </summary>
      public int HeaderPos;
      public int SuperIndexPos;
      /// <summary>
      /// Zero means no padding. Otherwise it is a power of two, and the start of each chunk's data
      /// is aligned to it with JUNK chunks.
      /// </summary>
      public int Alignment;
    }

    #endregion

    #endregion Indexing

    private BinaryFileWriter fileWriter;
    private List<StreamInfo> streamList = new List<StreamInfo>();
    /// <summary>
    /// Bytes charged against the current RIFF block so far; BlockClose resets it to zero.
    /// </summary>
    private int aviExtendedLevel;
    /// <summary>
    /// Index of the current block in blockList, which also equals the number of blocks already
    /// closed.
    /// </summary>
    private int blockIndex;
    /// <summary>
    /// Header-buffer positions of the avih and dmlh chunk headers; their payloads start eight bytes
    /// further on.
    /// </summary>
    private int PositionOfAviHeader;
    private int PositionOfAvi2Header;
    /// <summary>
    /// Size budget of the first RIFF block and of each AVIX block. 2130706432 is 0x7F000000, the
    /// same value BlockOpen writes as a placeholder size.
    /// </summary>
    private long aviLimit = 2130706432;
    private long aviXLimit = 2130706432;
    private AviOutput.MainAviHeader aviHeader;
    private VideoStream firstVideoStream;
    private bool isOpened;
    /// <summary>
    /// Set in Open when the target is on FAT32; it turns on the file-size check in
    /// WriteIndexedChunkBegin.
    /// </summary>
    private bool isLimitedTo4GB;

    #region class VideoStream

    /// <summary>
    /// One video stream whose settings feed the strh and strf chunks. Settings can change only
    /// before Open, and frames can be written only after it; each frame goes through FrameBegin,
    /// any number of FrameWrite calls, and FrameEnd.
    /// </summary>
    private class VideoStream : IOutputVideoStream
    {
      private static readonly int VIDEO_STREAM_FOURCC = ToFourcc('v', 'i', 'd', 's');
      private AviOutput.BitmapHeader bitmapHeader;
      private AviStreamHeader streamHeader;
      private PaletteEntry[] palette = new PaletteEntry[0];
      private readonly AviOutput output;
      private readonly int streamIndex;
      /// <summary>
      /// Declared size of the frame in progress (zero when no frame is open) and the bytes written
      /// to it so far.
      /// </summary>
      private int frameSizeTotal;
      private int frameSizeCurrent;

      #region IOutputVideoStream Members

      /// <summary>
      /// The frame's byte count must be known up front, because the chunk header carrying that size
      /// is written at once. The method raises SuggestedBufferSize to the largest frame seen and
      /// counts the frame in Length, which stops at int.MaxValue instead of overflowing.
      /// </summary>
      public void FrameBegin(bool isKeyFrame, int frameSizeInBytes)
      {
        if (frameSizeInBytes <= 0)
          throw new ArgumentOutOfRangeException("frameSizeInBytes", "frameSizeInBytes must be > 0");
        CheckNotDisposed();
        CheckOpened();
        if (frameSizeTotal != 0)
          throw new InvalidOperationException("FrameBegin already called");
        frameSizeTotal = frameSizeInBytes;
        frameSizeCurrent = 0;
        if (streamHeader.SuggestedBufferSize < frameSizeInBytes)
          streamHeader.SuggestedBufferSize = frameSizeInBytes;
        if (streamHeader.Length != int.MaxValue)
          ++streamHeader.Length;
        output.WriteIndexedChunkBegin(streamIndex, isKeyFrame, frameSizeInBytes);
      }

      /// <summary>
      /// Appends part of the current frame straight to the file. Empty arrays are ignored, and the
      /// running total may not pass the size given to FrameBegin.
      /// </summary>
      public void FrameWrite(byte[] data)
      {
        if (data == null)
          throw new ArgumentNullException("data");
        CheckNotDisposed();
        CheckOpened();
        if (frameSizeTotal == 0)
          throw new InvalidOperationException("Call FrameBegin first");
        if (data.Length == 0)
          return;
        frameSizeCurrent += data.Length;
        if (frameSizeCurrent > frameSizeTotal)
          throw new ArgumentException("data too long - check value of frameSizeInBytes in FrameBegin call");
        output.WriteIndexedChunk(data);
      }

      /// <summary>
      /// Works like the array overload but copies size bytes from unmanaged memory.
      /// </summary>
      public void FrameWrite(IntPtr data, int size)
      {
        if (data == IntPtr.Zero)
          throw new ArgumentNullException("data");
        if (size < 0)
          throw new ArgumentOutOfRangeException("size", "size must be >= 0");
        CheckNotDisposed();
        CheckOpened();
        if (frameSizeTotal == 0)
          throw new InvalidOperationException("Call FrameBegin first");
        if (size == 0)
          return;
        frameSizeCurrent += size;
        if (frameSizeCurrent > frameSizeTotal)
          throw new ArgumentException("data too long - check value of frameSizeInBytes in FrameBegin call");
        output.WriteIndexedChunk(data, size);
      }

      /// <summary>
      /// Closes the frame only when exactly the declared number of bytes was written, then lets the
      /// output add the pad byte for an odd size.
      /// </summary>
      public void FrameEnd()
      {
        CheckNotDisposed();
        CheckOpened();
        if (frameSizeTotal == 0)
          throw new InvalidOperationException("Call FrameBegin and FrameWrite first");
        if (frameSizeTotal != frameSizeCurrent)
          throw new InvalidOperationException(
            "Written size of frame is not equal to value of frameSizeInBytes in FrameBegin call");
        frameSizeTotal = 0;
        frameSizeCurrent = 0;
        output.WriteIndexedChunkEnd();
      }

      /// <summary>
      /// Only marks the stream as disposed; the output still holds it and writes its headers in its
      /// own Dispose.
      /// </summary>
      public void Dispose()
      {
        IsDisposed = true;
      }

      /// <summary>
      /// The value is stored in the owner's StreamInfo because WriteIndexedChunkBegin reads it
      /// there. It is used as a bit mask, so only powers of two give the intended padding.
      /// </summary>
      public int Alignment
      {
        get { return output.streamList[streamIndex].Alignment; }
        set
        {
          if (value < 0)
            throw new ArgumentOutOfRangeException("value", "value must be >= 0 and power of 2");
          CheckNotDisposed();
          CheckNotOpened();
          output.streamList[streamIndex].Alignment = value;
        }
      }

      /// <summary>
      /// Also sets the right edge of the stream's frame rectangle and recomputes the image size.
      /// </summary>
      public int Width
      {
        get { return (int)bitmapHeader.Width; }
        set
        {
          if (value <= 0 || value > short.MaxValue)
          {
            throw new ArgumentOutOfRangeException("value", "value must be > 0 && < short.MaxValue");
          }
          CheckNotDisposed();
          CheckNotOpened();
          bitmapHeader.Width = value;
          // ReSharper disable RedundantCast
          streamHeader.FrameRight = (short)value;
          // ReSharper restore RedundantCast
          RecalcFrameSize();
        }
      }

      /// <summary>
      /// The getter returns the absolute value because Rgb streams store a negative height, the
      /// top-down bitmap convention; for example, Height 480 with Format Rgb stores -480.
      /// </summary>
      public int Height
      {
        get { return Math.Abs(bitmapHeader.Height); }
        set
        {
          if (value <= 0 || value > short.MaxValue)
          {
            throw new ArgumentOutOfRangeException("value", "value must be > 0 && < short.MaxValue");
          }
          CheckNotDisposed();
          CheckNotOpened();
          bitmapHeader.Height = Format == BitmapFormat.Rgb ? -value : value;
          // ReSharper disable RedundantCast
          streamHeader.FrameBottom = (short)value;
          // ReSharper restore RedundantCast
          RecalcFrameSize();
        }
      }

      public int BitsPerPixel
      {
        get { return bitmapHeader.BitCount; }
        set
        {
          if (value < 1 || value > short.MaxValue)
          {
            throw new ArgumentOutOfRangeException("value", "value must be > 0 && < short.MaxValue");
          }
          CheckNotDisposed();
          CheckNotOpened();
          bitmapHeader.BitCount = (short)value;
          RecalcFrameSize();
        }
      }

      public int Planes
      {
        get { return bitmapHeader.Planes; }
        set
        {
          if (value < 1 || value > 3)
            throw new ArgumentOutOfRangeException("value", "value must be between 1 and 3");
          CheckNotDisposed();
          CheckNotOpened();
          bitmapHeader.Planes = (short)value;
        }
      }

      /// <summary>
      /// Switching between Rgb and any other format flips the sign of the stored height, so only
      /// Rgb keeps a negative height. The format code also becomes the stream handler fourcc.
      /// </summary>
      public BitmapFormat Format
      {
        get { return bitmapHeader.Compression; }
        set
        {
          if (value == BitmapFormat.Rgb && bitmapHeader.Compression != BitmapFormat.Rgb ||
            value != BitmapFormat.Rgb && bitmapHeader.Compression == BitmapFormat.Rgb)
            bitmapHeader.Height = -bitmapHeader.Height;
          CheckNotDisposed();
          CheckNotOpened();
          bitmapHeader.Compression = value;
          // ReSharper disable RedundantCast
          streamHeader.FourccHandler = (int)value;
          // ReSharper restore RedundantCast
        }
      }

      /// <summary>
      /// FrameRate divided by FrameRateScale gives frames per second; Open derives the main
      /// header's microseconds per frame from both.
      /// </summary>
      public int FrameRate
      {
        get { return streamHeader.Rate; }
        set
        {
          if (value <= 0)
            throw new ArgumentOutOfRangeException("value", "value must be >= 1");
          CheckNotDisposed();
          CheckNotOpened();
          streamHeader.Rate = value;
        }
      }

      public int FrameRateScale
      {
        get { return streamHeader.Scale; }
        set
        {
          if (value < 0)
            throw new ArgumentOutOfRangeException("value", "value must be >= 1");
          CheckNotDisposed();
          CheckNotOpened();
          streamHeader.Scale = value;
        }
      }

      /// <summary>
      /// Copies the given entries, and null clears the palette. ColorsUsed and ColorsImportant
      /// follow the entry count, and WriteBitmapHeaderTo writes the entries right after the bitmap
      /// header.
      /// </summary>
      public IList<PaletteEntry> Palette
      {
        get { return Array.AsReadOnly(palette); }
        set
        {
          if (value != null && value.Count > 256)
            throw new ArgumentException("palette cann't contain more than 256 items");
          CheckNotDisposed();
          CheckNotOpened();
          if (value == null)
            palette = new PaletteEntry[0];
          else
          {
            palette = new PaletteEntry[value.Count];
            value.CopyTo(palette, 0);
          }
          bitmapHeader.ColorsUsed = bitmapHeader.ColorsImportant = palette.Length;
        }
      }

      #endregion

      /// <summary>
      /// Defaults are uncompressed RGB, 24 bits per pixel, one plane, a rate of 30 over a scale of
      /// 1, and Quality -1.
      /// </summary>
      public VideoStream(AviOutput output, int streamIndex)
      {
        this.output = output;
        this.streamIndex = streamIndex;
        bitmapHeader.HeaderSize = Marshal.SizeOf(typeof (AviOutput.BitmapHeader));
        bitmapHeader.Planes = 1;
        bitmapHeader.Compression = BitmapFormat.Rgb;
        bitmapHeader.BitCount = 24;
        streamHeader.FourccType = VIDEO_STREAM_FOURCC;
        // ReSharper disable RedundantCast
        streamHeader.FourccHandler = (int)bitmapHeader.Compression;
        // ReSharper restore RedundantCast
        streamHeader.Scale = 1;
        streamHeader.Rate = 30;
        streamHeader.Quality = -1;
      }

      public bool IsDisposed { get; private set; }

      public int LengthInFrames
      {
        get { return streamHeader.Length; }
      }

      public int SampleSize
      {
        get { return streamHeader.SampleSize; }
      }

      /// <summary>
      /// Used in Open through HeaderWriteChunk, and again in Dispose to overwrite the strh payload
      /// with final values.
      /// </summary>
      public void WriteStreamHeaderTo(BinaryWriterBase writer)
      {
        writer.Write(ref streamHeader);
      }

      public void WriteBitmapHeaderTo(BinaryWriterBase writer)
      {
        writer.Write(ref bitmapHeader);
        writer.Write(palette);
      }

      /// <summary>
      /// Bytes per row are the row's bits rounded up to whole bytes, with no further row padding:
      /// width 10 at 1 bit per pixel gives (10 + 7) / 8 = 2 bytes. The result also resets
      /// SuggestedBufferSize.
      /// </summary>
      private void RecalcFrameSize()
      {
        bitmapHeader.ImageSize = (Width * BitsPerPixel + 7) / 8 * Height;
        streamHeader.SuggestedBufferSize = bitmapHeader.ImageSize;
      }

      private void CheckNotDisposed()
      {
        if (IsDisposed)
          throw new ObjectDisposedException("Stream disposed");
      }

      /// <summary>
      /// Settings end up in the header that Open writes, so they are refused once the output is
      /// open.
      /// </summary>
      private void CheckNotOpened()
      {
        if (output.isOpened)
          throw new InvalidOperationException("Set this property before starting of writing");
      }

      private void CheckOpened()
      {
        if (!output.isOpened)
          throw new InvalidOperationException("This method can be called only after starting of writing");
      }
    }

    #endregion
    #region enum ChunkType

    /// <summary>
    /// Chunk and list ids stored as little-endian integers, so each value's bytes appear in the
    /// file in the order shown.
    /// </summary>
    private enum ChunkType : int
    {
      Riff = 0x46464952, // 'RIFF'
      List = 0x5453494c, // 'LIST'
      Avi = 0x20495641, // 'AVI '
      AviExtended = 0x58495641, // 'AVIX'
      HeaderList = 0x6C726468, // 'hdrl'
      OpenDmlHeaderList = 0x6C6D646F,// 'odml'
      OpenDmlHeader = 0x686C6D64, // 'dmlh'
      Junk = 0x4B4E554A, // 'JUNK'
      Movi = 0x69766f6d, // 'movi'
      AviHeader = 0x68697661, // 'avih'
      StreamList = 0x6C727473, // 'strl'
      StreamHeader = 0x68727473, // 'strh'
      StreamFormat = 0x66727473, // 'strf'
      Avi1Index = 0x31786469, // 'idx1'
      Avi2Index = 0x78646E69, // 'indx'
    }

    #endregion

    #region struct BitmapHeader

    /// <summary>
    /// Payload of the strf chunk for video, laid out like a Windows bitmap info header; HeaderSize
    /// holds its marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BitmapHeader
    {
      public int HeaderSize;
      public int Width;
      public int Height;
      public short Planes;
      public short BitCount;
      public BitmapFormat Compression;
      public int ImageSize;
      public int PixelsPerMeterX;
      public int PixelsPerMeterY;
      public int ColorsUsed;
      public int ColorsImportant;
    }

    #endregion

    #region struct MainAviHeader

    /// <summary>
    /// Payload of the avih chunk. Open fills it from the first video stream, and Dispose rewrites
    /// it with TotalFrames and MaxBytesPerSec.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct MainAviHeader
    {
      public int MicroSecPerFrame;
      public int MaxBytesPerSec;
      public int PaddingGranularity;
      public AviFlags Flags;
      public int TotalFrames;
      public int InitialFrames;
      public int Streams;
      public int SuggestedBufferSize;
      public int Width;
      public int Height;
#pragma warning disable 169
      public readonly int Reserved1;
      public readonly int Reserved2;
      public readonly int Reserved3;
      public readonly int Reserved4;
#pragma warning restore 169
    }

    #endregion

    /// <summary>
    /// Extended OpenDML output and the interleaved flag are on by default; they take effect only if
    /// set before Open.
    /// </summary>
    public AviOutput()
    {
      ExtendedAvi = true;
      IsInterleaved = true;
    }

    /// <summary>
    /// Finishes the file in a fixed order and does nothing if Open was not called. OpenDML
    /// sub-indexes are appended first, because writing them can open further AVIX blocks;
    /// BlockClose then closes whichever block is current. Only after that are the header buffer and
    /// the per-block sizes final, so they are written back last.
    /// </summary>
    public void Dispose()
    {
      if (!isOpened)
        return;
      if (ExtendedAvi)
      {
        if (firstVideoStream != null)
        {
          // The first dword of the dmlh payload receives the first stream's frame count.
          headerWriter.SetPosition(PositionOfAvi2Header + 8);
          headerWriter.Write(new[] { firstVideoStream.LengthInFrames });
        }
        // OpenDML indexes are written only when at least one block has been closed. Otherwise the
        // idx1 index that BlockClose writes below is the only index, and the reserved indx slots
        // stay JUNK.
        if (blockIndex >= 1)
        {
          var superIndexEntries = new AviSuperIndexEntry[superIndexLimit];
          int streamIndex = 0;
          foreach (StreamInfo streamInfo in streamList)
          {
            AviSuperIndex superIndex;
            WriteIndexAVI2(out superIndex, superIndexEntries, streamIndex++);
            headerWriter.SetPosition(streamInfo.SuperIndexPos);
            headerWriter.Write(ref superIndex);
            headerWriter.Write(superIndexEntries);
          }
        }
      }
      BlockClose();
      fileWriter.SetEndOfFile();
      // Only the first stream in the list is used. For example, a 30,000,000-byte file with 300
      // chunks at rate 30 and scale 1 gives 30,000,000 / 300 * 30 / 1 = 3,000,000 bytes per
      // second.
      foreach (StreamInfo streamInfo in streamList)
      {
        if (streamInfo.ChunkCount == 0 || streamInfo.Stream.FrameRateScale == 0 ||
            streamInfo.ChunkCount == 0)
          break;
        aviHeader.MaxBytesPerSec = (int) Math.Round(
          (double) fileWriter.Position / streamInfo.ChunkCount * streamInfo.Stream.FrameRate /
          streamInfo.Stream.FrameRateScale);
        break;
      }
      headerWriter.SetPosition(PositionOfAviHeader + 8);
      headerWriter.Write(ref aviHeader);
      foreach (StreamInfo streamInfo in streamList)
      {
        headerWriter.SetPosition(streamInfo.HeaderPos + 8);
        streamInfo.Stream.WriteStreamHeaderTo(headerWriter);
      }
      // The patched header buffer is written over the start of the file, which Open filled with
      // the same layout.
      fileWriter.SetPosition(0);
      headerWriter.FlushTo(fileWriter);
      // Each block's RIFF and movi size fields sit four bytes after the recorded positions and
      // still hold BlockOpen's placeholders until this point.
      for (int index = 0; index < blockIndex; ++index)
      {
        BlockInfo blockInfo = blockList[index];
        fileWriter.SetPosition(blockInfo.PositionOfRiffChunk + 4);
        fileWriter.Write(new[] { blockInfo.LengthOfRiffChunk });
        fileWriter.SetPosition(blockInfo.PositionOfMoviChunk + 4);
        fileWriter.Write(new[] { blockInfo.LengthMoviChunk });
      }
      headerWriter.Dispose();
      fileWriter.Dispose();
    }

    /// <summary>
    /// Streams get consecutive indexes that match their StreamInfo position. The first stream
    /// created drives the main header and the frame counts.
    /// </summary>
    public IOutputVideoStream CreateVideoStream()
    {
      var res = new VideoStream(this, streamList.Count);
      var info = new StreamInfo {Stream = res};
      streamList.Add(info);
      if (firstVideoStream == null)
        firstVideoStream = res;
      return res;
    }

    public bool ExtendedAvi { get; set; }
    public bool CaptureMode { get; set; }
    public bool IsInterleaved { get; set; }

    /// <summary>
    /// Builds the complete header in headerWriter with placeholder or current values, pads it,
    /// writes it to the file, and opens the first movi list. Streams must be created and configured
    /// before this call, because their count, ids and headers are fixed here.
    /// </summary>
    public bool Open(string filename)
    {
      indexList = new List<IndexEntryInfo[]>(16);
      indexEntries = 0;
      aviHeader.MicroSecPerFrame = 0;
      aviHeader.MaxBytesPerSec = 0;
      aviHeader.PaddingGranularity = 0;
      // The raw bits are 0x10 from AVIIF_KEYFRAME, the same value as AviFlags.HasIndex, plus the
      // interleave and capture bits.
      aviHeader.Flags = (AviFlags) (AVIIF_KEYFRAME | (IsInterleaved ? 0x100 : 0) | (CaptureMode ? 0x10000 : 0));
      aviHeader.TotalFrames = 0;
      aviHeader.InitialFrames = 0;
      // ReSharper disable RedundantCast
      aviHeader.Streams = (int) streamList.Count;
      // ReSharper restore RedundantCast
      aviHeader.SuggestedBufferSize = 0;
      aviHeader.Width = 0;
      aviHeader.Height = 0;
      if (firstVideoStream != null)
      {
        // Scale 1 and rate 30 give 1 * 1000000 / 30 = 33333 microseconds per frame.
        aviHeader.MicroSecPerFrame = (int) (firstVideoStream.FrameRateScale*1000000L/firstVideoStream.FrameRate);
        aviHeader.Width = (int) firstVideoStream.Width;
        aviHeader.Height = (int) firstVideoStream.Height;
      }
      fileWriter = new BinaryFileWriter(filename);
      isLimitedTo4GB = BinaryFileWriter.IsFat32(filename) == true;

      headerWriter.Write(new int[] { (int) ChunkType.Riff, 0, (int) ChunkType.Avi });
      int posOfHeaderList = HeaderBeginList(ChunkType.HeaderList);
      PositionOfAviHeader = HeaderWriteChunk(ChunkType.AviHeader, ref aviHeader);

      for (int streamIndex = 0; streamIndex < streamList.Count; streamIndex++)
      {
        var info = streamList[streamIndex];
        string chunk = string.Format("{0:x2}", streamIndex);
        // The stream index in two hex digits forms the low two bytes, and adding db or dc in the
        // high bytes gives ids such as 00db for uncompressed and 01dc for compressed streams.
        info.ChunkID = chunk[0] + (chunk[1] << 8);
        info.ChunkID +=
          info.Stream.Format == BitmapFormat.Rgb ? ToFourcc('\0', '\0', 'd', 'b') : ToFourcc('\0', '\0', 'd', 'c');
        int posOfStreamList = HeaderBeginList(ChunkType.StreamList);
        info.HeaderPos = HeaderWriteChunk(ChunkType.StreamHeader, info.Stream.WriteStreamHeaderTo);
        HeaderWriteChunk(ChunkType.StreamFormat, info.Stream.WriteBitmapHeaderTo);
        if (ExtendedAvi)
        {
          AviSuperIndex superIndex = new AviSuperIndex();
          // Reserves a JUNK chunk of exactly the indx size: 32 header bytes plus 16 per slot, or
          // 4128 bytes for 256 slots. Dispose can then overwrite it in place.
          info.SuperIndexPos = headerWriter.Position;
          superIndex.ChunkType = ChunkType.Junk;
          int spareSize = Marshal.SizeOf(typeof (AviSuperIndexEntry))*superIndexLimit;
          superIndex.Size = Marshal.SizeOf(superIndex) - 8 + spareSize;
          headerWriter.Write(ref superIndex);
          headerWriter.Write((byte) 0, spareSize);
        }
        HeaderEndList(posOfStreamList);
      }
      if (ExtendedAvi)
      {
        int posOfHeaderListEx = HeaderBeginList(ChunkType.OpenDmlHeaderList);
        // A dmlh chunk of 248 zero bytes; Dispose fills in its first dword.
        PositionOfAvi2Header = HeaderWriteChunk(ChunkType.OpenDmlHeader, 0, 0xF8);
        HeaderEndList(posOfHeaderListEx);
      }
      HeaderEndList(posOfHeaderList);
      int headerSize = headerWriter.Position;
      // Pads the header with a JUNK chunk so the movi list starts at a multiple of 2048 and at
      // least 8192 bytes into the file. A 1000-byte header gets 8192 - 1000 - 8 = 7184 bytes of
      // junk; a 9000-byte header rounds up to 10240 and gets 1232.
      if (headerSize < 0x2000 || (headerSize & 0x7ff) != 0)
      {
        int headerSize2 = Math.Max(0x2000, (headerSize + 8 + 0x7ff) & ~0x7ff);
        int junkSize = headerSize2 - headerSize - 8;
        HeaderWriteChunk(ChunkType.Junk, 0, junkSize);
      }
      // BlockOpen for block zero appends the movi list right after this header.
      headerWriter.FlushTo(fileWriter);
      BlockOpen();
      isOpened = true;
      return true;
    }

    /// <summary>
    /// Writes LIST, a zero size and the list type, then returns the position just after the type;
    /// HeaderEndList needs that position to find the size field.
    /// </summary>
    private int HeaderBeginList(ChunkType chunkType)
    {
      headerWriter.Write(new [] { (int) ChunkType.List, 0, (int) chunkType });
      return headerWriter.Position;
    }

    /// <summary>
    /// The size covers the list type and everything after it: a list whose type ends at 24 and
    /// whose content ends at 124 gets 124 - 20 = 104, written at 16.
    /// </summary>
    private void HeaderEndList(int pos)
    {
      int posNow = headerWriter.Position;
      int sizeOfList = posNow - (pos - 4);
      headerWriter.SetPosition(pos - 8);
      headerWriter.Write(new[] { sizeOfList });
      headerWriter.SetPosition(posNow);
    }

    /// <summary>
    /// Writes count copies of one byte as a chunk payload and returns the start of the chunk
    /// header. An odd size gets a pad byte that is not counted in the size field.
    /// </summary>
    private int HeaderWriteChunk(ChunkType chunkType, byte data, int count)
    {
      int startPos = headerWriter.Position;
      headerWriter.Write(new[] { (int) chunkType, count }); 
      headerWriter.Write(data, count);
      if ((count & 1) != 0)
        headerWriter.Write((byte)0, 1);
      return startPos;
    }

    /// <summary>
    /// The payload size comes from the marshalled struct size. Callers use the returned start plus
    /// eight to rewrite the payload later.
    /// </summary>
    private int HeaderWriteChunk<T>(ChunkType chunkType, ref T data) where T : struct
    {
      int startPos = headerWriter.Position;
      int dataSize = Marshal.SizeOf(typeof (T));
      headerWriter.Write(new[] {(int) chunkType, dataSize});
      headerWriter.Write(ref data);
      if ((dataSize & 1) != 0)
        headerWriter.Write((byte)0, 1);
      return startPos;
    }

    /// <summary>
    /// For payloads of unknown length: writes a zero size, lets dataWriter append the data, then
    /// measures the payload and back-patches the size, excluding the pad byte.
    /// </summary>
    private int HeaderWriteChunk(ChunkType chunkType, Action<BinaryWriterBase> dataWriter)
    {
      int startPos = headerWriter.Position;
      int dataSize = 0;
      headerWriter.Write(new[] {(int) chunkType, dataSize});
      dataWriter(headerWriter);
      dataSize = headerWriter.Position - startPos - 8;
      if ((dataSize & 1) != 0)
        headerWriter.Write((byte)0, 1);
      int cur = headerWriter.Position;
      headerWriter.SetPosition(startPos + 4);
      headerWriter.Write(new[] { dataSize });
      headerWriter.SetPosition(cur);
      return startPos;
    }

    /// <summary>
    /// Starts a data chunk for one stream. It decides whether the chunk still fits in the current
    /// block, updates the stream's position stats, checks the projected file size on FAT32, and
    /// opens a new block if needed. It then inserts alignment junk, records an index entry and
    /// writes the chunk header; the payload follows through WriteIndexedChunk.
    /// </summary>
    private void WriteIndexedChunkBegin(int streamIndex, bool isKeyFrame, int bufferSize)
    {
      StreamInfo curStreamInfo = streamList[streamIndex];
      // Budget charged to the block: the data, a pad byte for an odd size, and 16 more bytes, so a
      // 1001-byte frame costs 1018.
      int requiredSize = bufferSize + (bufferSize & 1) + 16;
      bool needNewBlock = false;
      if (ExtendedAvi)
      {
        // Only extended files split into several blocks; the first block uses aviLimit and later
        // ones use aviXLimit.
        if (aviExtendedLevel + requiredSize >
            (blockIndex == 0 ? aviLimit : aviXLimit))
          needNewBlock = true;
      }
      long chunkDataPos = fileWriter.Position;
      // BlockOpen will write 24 bytes of RIFF, AVIX, LIST and movi headers before this chunk, so
      // the predicted position moves past them.
      if (needNewBlock)
        chunkDataPos += 0x18; // LIST record will added

      if (curStreamInfo.FirstChunkPos == 0)
        curStreamInfo.FirstChunkPos = chunkDataPos;

      if (chunkDataPos - curStreamInfo.LastChunkPos > curStreamInfo.LargestPosDelta)
        curStreamInfo.LargestPosDelta = chunkDataPos - curStreamInfo.LastChunkPos;

      indexSize = 8; // idx1 chunk
      foreach (var streamInfo in streamList)
      {
        if (ExtendedAvi)
        {
          if (streamInfo.LargestPosDelta > 0)
          {
            int limit =
              (int) Math.Min(subIndexLimit, 0xffffffffL/streamInfo.LargestPosDelta + 1);
            int standartChunkCount = (streamInfo.ChunkCount + limit - 1)/limit;
            indexSize += standartChunkCount*(Marshal.SizeOf(typeof (AviStandartIndex)) + 8*limit);
            indexSize += 8*curStreamInfo.ChunkCount;
          }
        }
        indexSize += 16*curStreamInfo.ChunkCount;
      }

      // Adding 0x7ff and then masking with -2048 rounds the sum up to a multiple of 2048.
      long totalSize = (chunkDataPos + bufferSize + 1 /* max align */ + 8 /* idx1 id & size */ + 14
                      + 0x7ff + indexSize + 4096) & -2048;

      if (isLimitedTo4GB && totalSize >= 0xffffffffL)
        throw new Exception("Out of file space: Files cannot exceed 4 gigabytes on a FAT32 partition.");

      int i;
      curStreamInfo.LastChunkPos = chunkDataPos;

      if (needNewBlock)
      {
        BlockClose();
        BlockOpen();
      }

      // Pads with a JUNK chunk so the data after this chunk's eight-byte header starts on an
      // Alignment boundary; the very first chunk is not padded. With Alignment 512 at position
      // 1000, align is 1008 & 511 = 496, dummySize is -504 & 511 = 8, and the data starts at 1000
      // + 8 + 8 + 8 = 1024.
      if (curStreamInfo.Alignment != 0 && indexEntries != 0)
      {
        int align = (int)(fileWriter.Position + 8) & (curStreamInfo.Alignment - 1);
        if (align != 0)
        {
          int dummySize = (-align - 8) & (curStreamInfo.Alignment - 1);
          fileWriter.Write(new [] { (int) ChunkType.Junk, dummySize});
          fileWriter.Write(new byte[dummySize]);
        }
      }

      // Slot within the newest array. Slot zero means a new array is needed, so the 1025th entry
      // overall starts a second array.
      i = indexEntries & (ENTRIES_COUNT - 1);
      if (i == 0)
      {
        var entries = new IndexEntryInfo[ENTRIES_COUNT];
        for (int j = 0; j < ENTRIES_COUNT; ++j)
          entries[j] = new IndexEntryInfo();
        indexList.Add(entries);
      }
      IndexEntryInfo entryInfo = indexList[indexList.Count - 1][i];
      // Recorded before the header is written, so Offset points at the chunk header.
      entryInfo.Offset = fileWriter.Position;
      entryInfo.Id = curStreamInfo.ChunkID;
      entryInfo.Length = bufferSize;
      entryInfo.IsKeyFrame = isKeyFrame;
      ++curStreamInfo.ChunkCount;
      ++indexEntries;
      fileWriter.Write(new[] { curStreamInfo.ChunkID, bufferSize});
      aviExtendedLevel += requiredSize;
    }

    private void WriteIndexedChunk(byte[] data)
    {
      fileWriter.Write(data);
    }

    private void WriteIndexedChunk(IntPtr data, int size)
    {
      fileWriter.Write(data, size);
    }

    /// <summary>
    /// RIFF chunks are word aligned, so an odd-sized frame gets one zero byte after its data; the
    /// length comes from the last recorded entry.
    /// </summary>
    private void WriteIndexedChunkEnd()
    {
      IndexEntryInfo entryInfo = indexList[indexList.Count - 1][(indexEntries - 1) & (ENTRIES_COUNT - 1)];
      if ((entryInfo.Length & 1) != 0)
        fileWriter.Write((byte)0, 1);
    }

    /// <summary>
    /// Writes the idx1 chunk for every entry recorded so far. The size field is 16 bytes per entry,
    /// which equals AVIIF_KEYFRAME * indexEntries because that constant is 16. Offsets are relative
    /// to the movi fourcc of the first block.
    /// </summary>
    private void WriteIndexAVI1()
    {
      fileWriter.Write(new[] { (int) ChunkType.Avi1Index, AVIIF_KEYFRAME*indexEntries });
      IEnumerator<IndexEntryInfo[]> en = indexList.GetEnumerator();
      long chunkBase = blockList[0].PositionOfMoviChunk + 8;
      // Walks the arrays in order, taking a full ENTRIES_COUNT from each except the last, which
      // holds the remainder.
      for (int ni = indexEntries; ni > 0;)
      {
        en.MoveNext();
        IndexEntryInfo[] chunk = en.Current;
        int curSize = Math.Min(ENTRIES_COUNT, ni);
        ni -= curSize;
        for (int i = 0; i < curSize; ++i)
        {
          IndexEntryInfo entryInfo = chunk[i];
          fileWriter.Write(new[]
          {
            entryInfo.Id, entryInfo.IsKeyFrame ? AVIIF_KEYFRAME : 0,
            (int) (entryInfo.Offset - chunkBase), entryInfo.Length
          });
        }
      }
    }

    /// <summary>
    /// Fills one stream's superindex. It gathers the stream's entries, picks the largest block size
    /// whose offsets fit in 32 bits, writes one ix## chunk per block at the current file position,
    /// and records each one in a slot. A stream with no chunks gets a zeroed header.
    /// </summary>
    private void WriteIndexAVI2(out AviSuperIndex superIndex, AviSuperIndexEntry[] superIndexEntries, 
      int streamIndex)
    {
      StreamInfo streamInfo = streamList[streamIndex];
      int chunkCount = streamInfo.ChunkCount;

      if (chunkCount == 0)
      {
        superIndex = new AviSuperIndex();
        return;
      }

      // linealize chunk indices
      IndexEntryInfo[] entryInfos = LinearizeIndex(streamInfo);

      // compute optimal size of subindex blocks
      int blockEntriesSize = CalcBlockSize(chunkCount, entryInfos);
      // Ceiling division: 20000 chunks with blocks of 8192 give 19999 / 8192 + 1 = 3 ix## chunks.
      int blockCount = (chunkCount - 1)/blockEntriesSize + 1;

      if (blockCount > superIndexLimit)
        throw new Exception(string.Format(
          "Too long AVI file: not enough superindex entries to index AVI file ({0} slots required, {1} slots preallocated)",
          blockCount, superIndexLimit));

      int chunkId = streamInfo.ChunkID;
      int sampleSize = streamInfo.Stream.SampleSize;

      // Unused slots stay zero, matching the zero bytes reserved in Open.
      for (int i = 0; i < superIndexLimit; ++i)
        superIndexEntries[i] = new AviSuperIndexEntry();

      int superIndexEntry = 0;
      int j = 0;
      while (chunkCount > 0)
      {
        int curCount = Math.Min(chunkCount, blockEntriesSize);
        var cur = new IndexEntryInfo[curCount];
        for (int k = 0; k < curCount; ++k)
          cur[k] = entryInfos[j++];
        WriteSubIndexAVI2(ref superIndexEntries[superIndexEntry++], cur, chunkId, sampleSize);

        chunkCount -= curCount;
      }
      superIndex = new AviSuperIndex();
      superIndex.ChunkType = ChunkType.Avi2Index;
      // Size covers every reserved slot, not only the used ones, so the chunk keeps the length of
      // the JUNK placeholder it replaces.
      superIndex.Size = Marshal.SizeOf(typeof (AviSuperIndex)) - 8 +
                        Marshal.SizeOf(typeof (AviSuperIndexEntry))*superIndexLimit;
      superIndex.LongsPerEntry = 4;
      superIndex.IndexSubType = 0;
      superIndex.IndexType = AviIndexType.IndexOfIndexes;
      superIndex.EntriesInUse = superIndexEntry;
      superIndex.ChunkId = chunkId;
    }

    /// <summary>
    /// Picks this stream's entries from the shared arrays in write order by matching ChunkID, and
    /// stops once ChunkCount entries are found.
    /// </summary>
    private IndexEntryInfo[] LinearizeIndex(StreamInfo streamInfo)
    {
      var entryInfos = new IndexEntryInfo[streamInfo.ChunkCount];
      int j = 0;
      IEnumerator<IndexEntryInfo[]> en = indexList.GetEnumerator();
      for (int ni = indexEntries; ni > 0;)
      {
        en.MoveNext();
        IndexEntryInfo[] chunk = en.Current;
        int curSize = Math.Min(ENTRIES_COUNT, ni);
        ni -= curSize;
        for (int i = 0; i < curSize; ++i)
        {
          IndexEntryInfo entryInfo = chunk[i];
          if (entryInfo.Id != streamInfo.ChunkID)
            continue;
          entryInfos[j++] = entryInfo;
          if (j == streamInfo.ChunkCount)
            return entryInfos;
        }
      }
      return entryInfos;
    }

    /// <summary>
    /// Tries block sizes from subIndexLimit downward. For each size, every entry in a block must
    /// lie less than 4 GiB after the block's first entry, because sub-index offsets are 32-bit. It
    /// returns the first size that passes, or 1 if none above it does; if 8192 chunks span less
    /// than 4 GiB, it returns 8192 at once.
    /// </summary>
    private int CalcBlockSize(int size, IndexEntryInfo[] entryInfos)
    {
      int maxEntries = subIndexLimit;
      for (; maxEntries > 1; maxEntries--)
      {
        int i;
        int index = 0;
        long offset = 0;
        for (i = 0; i < size; i++)
        {
          if (i == index)
          {
            index += maxEntries;
            offset = entryInfos[i].Offset;
          }
          if (entryInfos[i].Offset >= offset + 0x100000000L)
            // Offset range (4G) exceeded. Size of block shall be reduced.
            break;
        }
        if (i >= size)
          // All written entries are found in offset range. This is optimal size of block
          break;
      }
      return maxEntries;
    }

    /// <summary>
    /// Writes one ix## chunk at the current file position, starting a new block first if the chunk
    /// would not fit. Entry offsets are relative to the first entry's header and BaseOffset adds 8,
    /// so BaseOffset plus an entry's offset points at that chunk's data. A 100-entry chunk is 32 +
    /// 100 * 8 = 832 bytes, with a size field of 824.
    /// </summary>
    private void WriteSubIndexAVI2(
      ref AviSuperIndexEntry superIndexEntry, IndexEntryInfo[] entryInfos, int chunkId, int sampleSize)
    {
      var subIndex = new AviStandartIndex();
      long baseOfBlock = entryInfos[0].Offset;
      int indexSize = Marshal.SizeOf(typeof (AviStandartIndex)) +
                      entryInfos.Length*Marshal.SizeOf(typeof (AviStandartIndexEntry));

      if (aviExtendedLevel + indexSize > (blockIndex == 0 ? aviLimit : aviXLimit))
      {
        BlockClose();
        BlockOpen();
      }
      superIndexEntry.Offset = fileWriter.Position;
      superIndexEntry.Size = indexSize;
      // With a sample size, the duration is the total bytes divided by it; with zero, it is one
      // unit per chunk.
      if (sampleSize != 0)
      {
        long totalSize = entryInfos.Sum(ei => ei.Length);
        superIndexEntry.Duration = (int) (totalSize/sampleSize);
      }
      else
      {
        superIndexEntry.Duration = entryInfos.Length;
      }
      // The low two bytes are ix and the high two come from the stream digits of the chunk id,
      // giving ix00 for stream 00.
      subIndex.Fourcc = ToFourcc('i', 'x', '\0', '\0') + ((chunkId & 0xffff) << 16);
      subIndex.Size = indexSize - 8;
      subIndex.LongsPerEntry = 2;
      subIndex.IndexSubType = 0;
      subIndex.IndexType = AviIndexType.IndexOfChunks;
      subIndex.EntriesInUse = entryInfos.Length;
      subIndex.ChunkId = chunkId;
      subIndex.BaseOffset = baseOfBlock + 8;
      fileWriter.Write(ref subIndex);
      foreach (IndexEntryInfo ei in entryInfos)
      {
        var entry = new AviStandartIndexEntry((int) (ei.Offset - baseOfBlock), ei.Length, ei.IsKeyFrame);
        fileWriter.Write(ref entry);
      }
    }

    /// <summary>
    /// Ends the current block by recording the movi length, counted from the movi fourcc. For the
    /// first block it also sets TotalFrames and appends idx1 after the movi list but inside the
    /// RIFF, so the RIFF length includes it. It then advances blockIndex and resets the block
    /// budget; only BlockOpen starts the next block.
    /// </summary>
    private void BlockClose()
    {
      BlockInfo blockInfo = blockList[blockIndex];
      blockInfo.LengthMoviChunk = (int) (fileWriter.Position - (blockInfo.PositionOfMoviChunk + 8));
      if (blockIndex == 0)
      {
        if (firstVideoStream != null)
          aviHeader.TotalFrames = firstVideoStream.LengthInFrames;
        WriteIndexAVI1();
      }
      blockInfo.LengthOfRiffChunk = (int) (fileWriter.Position - (blockInfo.PositionOfRiffChunk + 8));
      ++blockIndex;
      aviExtendedLevel = 0;
    }

    /// <summary>
    /// Adds a BlockInfo for blockIndex. Later blocks get RIFF AVIX and LIST movi headers with
    /// placeholder sizes, and PositionOfMoviChunk is the LIST start, 12 bytes before the end. The
    /// first block's RIFF is the one Open wrote at file offset zero, so only its LIST movi is added
    /// here.
    /// </summary>
    private void BlockOpen()
    {
      blockList.Add(new BlockInfo());
      BlockInfo blockInfo = blockList[blockList.Count - 1];
      if (blockIndex != 0)
      {
        blockInfo.PositionOfRiffChunk = fileWriter.Position;
        fileWriter.Write(new[]
        {
          (int) ChunkType.Riff, 0x7F000000, (int) ChunkType.AviExtended, (int) ChunkType.List, 0x7F000000, 
          (int) ChunkType.Movi
        });
        blockInfo.PositionOfMoviChunk = fileWriter.Position - 12;
      }
      else
      {
        blockInfo.PositionOfRiffChunk = 0;
        blockInfo.PositionOfMoviChunk = fileWriter.Position;
        fileWriter.Write(new[] { (int) ChunkType.List, 0x7fffffff, (int) ChunkType.Movi }); // LIST 'movi' size
      }
    }

    /// <summary>
    /// Packs four characters low byte first, so the file bytes read ch0 to ch3; for example,
    /// ToFourcc('v','i','d','s') appears in the file as vids.
    /// </summary>
    private static int ToFourcc(char ch0, char ch1, char ch2, char ch3)
    {
      // ReSharper disable RedundantCast
      return (byte)ch0 | ((byte)ch1 << 8) | ((byte)ch2 << 16) | ((byte)ch3 << 24);
      // ReSharper restore RedundantCast
    }
  }
}
