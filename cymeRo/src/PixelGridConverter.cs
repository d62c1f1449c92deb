/*
 * Assembles frames from a two-dimensional grid of sensors into one composite image for a bitmap
 * sink. Create checks that all sensors share a tile size, picks the image format and builds one
 * GridCell per grid position. Each occupied cell makes its FrameSlot the sensor's active sink, so
 * a submitted frame reaches FrameCopied. FrameCopied converts the tile row by row into the active
 * half of a DoubleBuffer, at the cell's byte offset. Stop hands that half to the sink and swaps,
 * Initialize clears the flags and the active half, and Dispose returns each sensor's earlier sink;
 * syncRoot guards all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using cytaRia.Imaging;

internal sealed partial class PixelGridConverter : IStreamSession2, IReleasable, IDisposable
{
   /// <summary>
   /// Bytes per row of the whole composite image; FrameCopied adds it after each tile row to move
   /// down one image row.
   /// </summary>
   private readonly int outputStride;
   /// <summary>
   /// Create passes the tile height here, so FrameCopied copies this many rows for every tile.
   /// </summary>
   private readonly int rows;
   private readonly int cols;

   private readonly DoubleBuffer outputBuffer;
   private readonly IBitmapSink sink;
   /// <summary>
   /// Indexed [grid row, grid column] like the grabbers array; cells for null sensors carry only an
   /// offset, with no slot and no converter.
   /// </summary>
   private readonly GridCell[,] sinkMultiplexers;
   /// <summary>
   /// FrameCopied, Initialize, Stop, Release and Dispose all take this lock, so a tile is never
   /// being written while the buffers swap.
   /// </summary>
   private readonly object syncRoot = new object();

   private PixelGridConverter( DeviceSource[,] grabbers, int outputStride, BitmapFormat outputFormat, int rows, int cols, DoubleBuffer outputBuffer, IBitmapSink sink )
   {
      this.outputStride = outputStride;
      this.rows = rows;
      this.cols = cols;
      this.outputBuffer = outputBuffer;
      this.sink = sink;
      sinkMultiplexers = new GridBuilder( grabbers, cols, rows, outputFormat, outputStride, FrameCopied ).BuildCells();

      // This must follow the assignment above, because it reads sinkMultiplexers to attach each
      // sensor to its cell.
      RegisterFrameGrabberEvents( grabbers );
   }

   /// <summary>
   /// Tiles the grid's sensors into one image handed to the loader's sink. Every sensor has the size
   /// of a tile; the image keeps the sensors' format when they share one, else it is 32-bit BGR.
   /// </summary>
   public static PixelGridConverter Create( DeviceSource[,] grabbers, IBitmapLoader placement )
   {
      // Single throws when the non-null sensors report different widths, or when there is no
      // non-null sensor at all, so every tile gets one size.
      int tileWidth = GetNonNullItems( grabbers, s => s.GetSettingsWidth() ).Single();
      int tileHeight = GetNonNullItems( grabbers, s => s.GetSettingsHeight() ).Single();
      BitmapFormat[] formats = GetNonNullItems( grabbers, s => s.GetBitmapFormat() );
      // Example: if all sensors are Rgb24 there is one distinct format, so the image stays Rgb24
      // and every cell copies; a mix of Rgb24 and Bgr24 gives Bgr32.
      BitmapFormat outputFormat = formats.Length == 1 ? formats[0] : BitmapFormat.Bgr32;
      // The first dimension counts grid rows and the second counts columns. Example: a [2, 3] grid
      // of 640 by 480 tiles gives a 1920 by 960 image.
      BitmapInfo info = new BitmapInfo { Width = tileWidth * grabbers.GetLength( 1 ), Height = tileHeight * grabbers.GetLength( 0 ), Format = outputFormat };
      // The argument order matters: tileHeight fills the rows parameter and tileWidth fills the
      // cols parameter.
      return new PixelGridConverter( grabbers, info.Stride, outputFormat, tileHeight, tileWidth, new DoubleBuffer( info ), placement.LoadBitmap( info, null ) );
   }

   private static T[] GetNonNullItems<T>( DeviceSource[,] sensors, Func<DeviceSource, T> selector )
   {
      DeviceSource[,] grid = sensors;
      // OfType drops the null entries of the grid, and Distinct keeps one entry for each different
      // value.
      return grid.OfType<DeviceSource>().Select( selector ).Distinct().ToArray();
   }

   private void RegisterFrameGrabberEvents( DeviceSource[,] grabbers )
   {
      int arg;
      int arg2;
      DeviceSource grabber;
      int upperBound = grabbers.GetLength( 0 );
      int upperBound2 = grabbers.GetLength( 1 );
      for( arg = 0; arg < upperBound; arg++ )
      {
         for( arg2 = 0; arg2 < upperBound2; arg2++ )
         {
            grabber = grabbers[arg, arg2];
            GridCell cell = sinkMultiplexers[arg, arg2];
            if( grabber != null )
            {
               // Attach saves the sensor's current sink and installs the cell's slot in its place;
               // the cell's Dispose puts the saved sink back.
               cell.Attach( grabber );
            }
         }
      }
      // This submits the active buffer to the sink once and swaps, so tiles written after
      // construction go into the other buffer.
      Stop();
   }

   private static int GetBytesPerRow( int nPixs, BitmapFormat fmt )
   {
      // Only width and format are set, so the result is the Stride that BitmapInfo reports for a
      // single row of nPixs pixels.
      BitmapInfo bitmapInfo = default( BitmapInfo );
      bitmapInfo.Width = nPixs;
      bitmapInfo.Format = fmt;
      return bitmapInfo.Stride;
   }

   public void Initialize()
   {
      lock( syncRoot )
      {
         foreach( FrameSlot slot in GetSinkMultiplexers() )
         {
            // Clearing each slot's filled flag makes AreAllSinkMultiplexersTriggered false again
            // until every sensor has submitted a new frame.
            slot.Reset();
         }
         // Clear takes the buffer's own monitor inside syncRoot, which is the same lock order that
         // FrameCopied uses.
         outputBuffer.GetActive().Clear();
      }
   }

   public void Stop()
   {
      lock( syncRoot )
      {
         // The sink receives the buffer holding the tiles written so far. After the swap, later
         // tiles land in the other buffer instead of the one just submitted.
         sink.Submit( outputBuffer.GetActive() );
         outputBuffer.Swap();
      }
   }

   public void Release()
   {
      lock( syncRoot )
      {
         if( sink is IReleasable releasable )
         {
            releasable.Release();
         }
      }
   }

   public void Dispose()
   {
      lock( syncRoot )
      {
         // Each cell stops routing its sensor's frames here and restores the sink the sensor had
         // before Attach.
         foreach( GridCell cell in sinkMultiplexers )
         {
            cell.Dispose();
         }
         if( sink is IDisposable disposable )
         {
            disposable.Dispose();
         }
      }
   }

   /// <summary>
   /// Yields the slot of each occupied cell; empty cells have a null slot, so they are filtered
   /// out.
   /// </summary>
   private IEnumerable<FrameSlot> GetSinkMultiplexers() => from item in sinkMultiplexers.Cast<GridCell>().Select( ( GridCell c ) => c.GetSlot() ).Where( ( FrameSlot s ) => s != null )
                                                           select item;

   private bool AreAllSinkMultiplexersTriggered()
   {
      IEnumerable<FrameSlot> sinkMultiplexers = GetSinkMultiplexers();
      // All returns true for an empty sequence, so a grid without any sensor counts as fully
      // triggered.
      return sinkMultiplexers.All( ( FrameSlot item ) => item.IsFilled() );
   }

   private void FrameCopied( int row, int col, IBitmapInfoProvider frame )
   {
      // Only FrameSlots call this, and they exist only for cells with a sensor, so the converter
      // here is never the null of an empty cell.
      GridCell cell = sinkMultiplexers[row, col];
      lock( syncRoot )
      {
         int inputOffset = 0;
         int outputOffset = cell.GetOffset();
         PixelConverter converter = cell.GetConverter();
         byte[] input = frame.GetBytes();
         try
         {
            // GetBytes enters the buffer's monitor and the Reset in the finally block exits it.
            // The buffer therefore stays locked exactly while rows are written, even if Convert
            // throws.
            ImageBuffer output = outputBuffer.GetActive();
            byte[] outputBytes = output.GetBytes();
            try
            {
               for( int i = 0; i < this.rows; i++ )
               {
                  converter.Convert( input, inputOffset, outputBytes, outputOffset );
                  // The input steps by one input row; every converter shown stores its row length
                  // as GetBytesPerPixel. Example: with 1920 input bytes per row and an image
                  // stride of 5760, tile row 2 is read at 3840 and written at the cell offset plus
                  // 11520.
                  inputOffset += converter.GetBytesPerPixel();
                  outputOffset += this.outputStride;
               }
            }
            finally
            {
               output.Reset();
            }
         }
         finally
         {
            // Reset on the frame runs even when conversion fails, so it always pairs with the
            // GetBytes call above.
            frame.Reset();
         }
      }
   }

   /// <summary>
   /// Works out where each tile starts in the composite image and creates the matching cell for
   /// every grid position.
   /// </summary>
   private sealed class GridBuilder
   {
      private readonly DeviceSource[,] sensors;

      /// <summary>
      /// Holds GetLength(0), the number of grid rows; gridHeight below holds the number of columns.
      /// </summary>
      private readonly int gridWidth;

      private readonly int gridHeight;

      /// <summary>
      /// Tile width and height in pixels, as passed from Create through the constructor.
      /// </summary>
      private readonly int outputWidth;

      private readonly int outputHeight;

      private readonly BitmapFormat outputFormat;

      private readonly int outputStride;

      private readonly Action<int, int, IBitmapInfoProvider> frameCopied;

      public GridBuilder( DeviceSource[,] sensors, int outputWidth, int outputHeight, BitmapFormat outputFormat, int outputStride, Action<int, int, IBitmapInfoProvider> frameCopied )
      {
         this.sensors = sensors;
         gridWidth = sensors.GetLength( 0 );
         gridHeight = sensors.GetLength( 1 );
         this.outputWidth = outputWidth;
         this.outputHeight = outputHeight;
         this.outputFormat = outputFormat;
         this.outputStride = outputStride;
         this.frameCopied = frameCopied;
      }

      public GridCell[,] BuildCells()
      {
         int i;
         int j;
         int rowStart;
         int cellOffset;
         GridCell[,] cells = new GridCell[gridWidth, gridHeight];
         // Example: a stride of 4000 with height 480 gives tileRowBytes = 1,920,000 bytes between grid
         // rows of tiles.
         int tileRowBytes = this.outputStride * outputHeight;
         // One tile row in the image format; adding it moves one tile to the right within the same
         // image rows.
         int bytesPerRow = GetBytesPerRow( outputWidth, outputFormat );
         cellOffset = ( rowStart = 0 );
         for( i = 0; i < gridWidth; i++ )
         {
            for( j = 0; j < gridHeight; j++ )
            {
               // Example: with 2560 bytes per tile row, an image stride of 5120 and a tile height
               // of 480, cell [1, 1] starts at 5120 * 480 + 2560 = 2,460,160.
               cells[i, j] = CreateSinkMultiplexer( i, j, cellOffset );
               cellOffset += bytesPerRow;
            }
            rowStart += tileRowBytes;
            // Each new grid row starts at the left edge of the next band of tile rows.
            cellOffset = rowStart;
         }
         return cells;
      }

      private GridCell CreateSinkMultiplexer( int row, int col, int outputOffset )
      {
         BitmapFormat? inputFormat = GetSensorColourMode( row, col );
         // A null sensor has no format, so its cell keeps only an offset and never receives
         // frames.
         if( !inputFormat.HasValue )
         {
            return GridCell.CreateEmpty( outputOffset );
         }
         FrameSlot slot = new FrameSlot( frameCopied, row, col );
         // An unsupported pair of sensor and image formats throws NotSupportedException here,
         // during construction, instead of when frames arrive.
         PixelConverter converter = PixelConverter.CreateConverter( outputWidth, inputFormat.Value, outputFormat );
         return GridCell.Create( outputOffset, slot, converter );
      }

      private BitmapFormat? GetSensorColourMode( int row, int col )
      {
         DeviceSource grabber = sensors[row, col];
         if( grabber != null )
         {
            return grabber.GetBitmapFormat();
         }
         return null;
      }
   }

   /// <summary>
   /// Converts a row through two scratch arrays: the input row is copied out, converted into a
   /// Bgr32 row, then copied into the image. The arrays are reused on every call, and FrameCopied
   /// calls Convert only while it holds syncRoot.
   /// </summary>
   private abstract class BufferedConverter : PixelConverter
   {
      private readonly byte[] inputRow;

      private readonly byte[] outputRow;

      private readonly int width;

      private readonly int outputStride;

      protected abstract Action<byte[], int, int, byte[], int> SelectConverter();

      protected abstract int GetInputBytesPerPixel();

      protected BufferedConverter( int inputSize, int width )
         : base( inputSize )
      {
         this.width = width;
         // The base constructor has already run at this point, so GetBytesPerPixel returns the
         // input row length; the subclasses pass width times the input pixel size.
         inputRow = new byte[GetBytesPerPixel()];
         // CreateConverter picks these converters only when the sensor formats differ, and in that
         // case the image format is Bgr32.
         outputStride = GetBytesPerRow( width, BitmapFormat.Bgr32 );
         outputRow = new byte[outputStride];
      }

      protected static readonly int OutputBytesPerPixel = cytaRia.Imaging.BitmapFormatExtensions.BytesPerPixel( cytaRia.Imaging.BitmapFormat.Bgr32 );

      public sealed override void Convert( byte[] buffer, int offset, byte[] result, int outputOffset )
      {
         Buffer.BlockCopy( buffer, offset, inputRow, 0, GetBytesPerPixel() );
         ConvertRow( inputRow, outputRow, width );
         Buffer.BlockCopy( outputRow, 0, result, outputOffset, outputStride );
      }

      private void ConvertRow( byte[] input, byte[] output, int pixelCount )
      {
         // The delegate receives the pixel count together with the input and output pixel sizes.
         SelectConverter().Invoke( input, GetInputBytesPerPixel(), pixelCount, output, OutputBytesPerPixel );
      }
   }

   private sealed partial class CopyConverter : PixelConverter
   {
      public CopyConverter( int bytesPerRow )
         : base( bytesPerRow )
      {
      }

      public override void Convert( byte[] input, int inputOffset, byte[] output, int outputOffset )
      {
         // Copies one row unchanged; its length is the Stride of a tile row in the shared format,
         // which also spaces the input rows.
         Buffer.BlockCopy( input, inputOffset, output, outputOffset, GetBytesPerPixel() );
      }
   }

   private sealed partial class BgrConverter : BufferedConverter
   {
      private static readonly int inputBytesPerPixel = cytaRia.Imaging.BitmapFormatExtensions.BytesPerPixel( cytaRia.Imaging.BitmapFormat.Bgr24 );

      public BgrConverter( int width )
         : base( width * inputBytesPerPixel, width )
      {
      }

      protected override int GetInputBytesPerPixel()
      {
         return inputBytesPerPixel;
      }

      protected override Action<byte[], int, int, byte[], int> SelectConverter()
      {
         return new Action<byte[], int, int, byte[], int>( ImageConverters.BgrToBgr );
      }
   }

   private abstract class PixelConverter
   {
      /// <summary>
      /// Despite the name, every subclass shown stores here the byte length of one input row, and
      /// FrameCopied advances the input offset by this value.
      /// </summary>
      private readonly int bytesPerPixel;

      public abstract void Convert( byte[] input, int inputOffset, byte[] output, int outputOffset );

      protected PixelConverter( int bytesPerPixel )
      {
         this.bytesPerPixel = bytesPerPixel;
      }

      public int GetBytesPerPixel()
      {
         return bytesPerPixel;
      }

      public static PixelConverter CreateConverter( int width, BitmapFormat inputFormat, BitmapFormat outputFormat )
      {
         // Equal formats copy rows as they are; otherwise only Rgb24 and Bgr24 inputs have a
         // converter.
         if( inputFormat == outputFormat )
         {
            return new CopyConverter( GetBytesPerRow( width, inputFormat ) );
         }
         if( inputFormat == BitmapFormat.Rgb24 )
         {
            return new RgbConverter( width );
         }
         if( inputFormat == BitmapFormat.Bgr24 )
         {
            return new BgrConverter( width );
         }
         throw new NotSupportedException();
      }
   }

   private sealed partial class ImageBuffer : IBitmapInfoProvider, IFrameBuffer
   {
      private readonly byte[] output;

      private readonly BitmapInfo bitmapInfo;

      /// <summary>
      /// GetBytes enters this monitor and Reset exits it. Each GetBytes call must therefore be
      /// matched by Reset on the same thread, as FrameCopied does in its finally blocks.
      /// </summary>
      private readonly object monitor = new object();

      public ImageBuffer( BitmapInfo info )
      {
         bitmapInfo = info;
         output = new byte[info.ImageSizeInBytes];
      }

      BitmapInfo IBitmapInfoProvider.GetBitmapInfo()
      {
         return bitmapInfo;
      }

      public byte[] GetBytes()
      {
         Monitor.Enter( monitor );
         return output;
      }

      public void Reset()
      {
         Monitor.Exit( monitor );
      }

      /// <summary>
      /// Calls the handler once, right away, with the pixel array while holding the monitor; the
      /// handler is not kept for later frames.
      /// </summary>
      public void Subscribe( Action<byte[]> handler )
      {
         lock( monitor )
         {
            handler( output );
         }
      }

      public void Clear()
      {
         lock( monitor )
         {
            Array.Clear( output, 0, output.Length );
         }
      }
   }

   private sealed partial class RgbConverter : BufferedConverter
   {
      private static readonly int inputBytesPerPixel = cytaRia.Imaging.BitmapFormatExtensions.BytesPerPixel( cytaRia.Imaging.BitmapFormat.Rgb24 );

      public RgbConverter( int width )
         : base( width * inputBytesPerPixel, width )
      {
      }

      protected override int GetInputBytesPerPixel()
      {
         return inputBytesPerPixel;
      }

      protected override Action<byte[], int, int, byte[], int> SelectConverter()
      {
         return new Action<byte[], int, int, byte[], int>( ImageConverters.RgbToBgr );
      }
   }

   private sealed class DoubleBuffer
   {
      private readonly ImageBuffer[] outputs;

      private int currentOutputIndex;

      private ImageBuffer currentOutput;

      public DoubleBuffer( BitmapInfo info )
      {
         outputs = new ImageBuffer[] { new ImageBuffer( info ), new ImageBuffer( info ) };
         SetActive( outputs[currentOutputIndex] );
      }

      public void Swap()
      {
         // Index 0 becomes 1 and 1 becomes 0, so the two buffers alternate. Nothing here locks;
         // PixelGridConverter calls it only under syncRoot.
         currentOutputIndex = ( currentOutputIndex + 1 ) % 2;
         SetActive( outputs[currentOutputIndex] );
      }

      public ImageBuffer GetActive()
      {
         return currentOutput;
      }

      private void SetActive( ImageBuffer output )
      {
         currentOutput = output;
      }
   }

   private sealed class FrameSlot : IBitmapSink, IFrameSink
   {
      private readonly Action<int, int, IBitmapInfoProvider> frameCopied;

      private readonly int row;

      private readonly int col;

      /// <summary>
      /// Set after a frame has been copied and cleared by Initialize; a frame whose copy throws
      /// leaves the flag unchanged.
      /// </summary>
      private bool filled;

      public FrameSlot( Action<int, int, IBitmapInfoProvider> frameCopied, int row, int col )
      {
         this.frameCopied = frameCopied;
         this.row = row;
         this.col = col;
      }

      public bool IsFilled()
      {
         return this.filled;
      }

      private void SetFilled( bool value )
      {
         this.filled = value;
      }

      public void Submit( IBitmapInfoProvider frame )
      {
         frameCopied( row, col, frame );
         SetFilled( true );
      }

      public void Reset()
      {
         SetFilled( false );
      }
   }

   private sealed class GridCell : IDisposable
   {
      private DeviceSource source;

      /// <summary>
      /// The sensor's sink from before Attach; Dispose restores it.
      /// </summary>
      private IFrameSink previousSink;

      private readonly int offset;

      private readonly FrameSlot slot;

      private readonly PixelConverter converter;

      private GridCell( int offset, FrameSlot slot, PixelConverter converter )
      {
         this.offset = offset;
         this.slot = slot;
         this.converter = converter;
      }

      public static GridCell Create( int offset, FrameSlot slot, PixelConverter converter )
      {
         return new GridCell( offset, slot, converter );
      }

      public static GridCell CreateEmpty( int offset )
      {
         return new GridCell( offset, null, null );
      }

      public int GetOffset()
      {
         return this.offset;
      }

      public FrameSlot GetSlot()
      {
         return this.slot;
      }

      public PixelConverter GetConverter()
      {
         return this.converter;
      }

      public void Attach( DeviceSource source )
      {
         previousSink = source.GetActiveSink();
         this.source = source;
         this.source.SetActiveSink( GetSlot() );
      }

      public void Dispose()
      {
         // Only an attached cell has a source. The fields are nulled afterwards, so a second
         // Dispose does nothing.
         if( source != null )
         {
            source.SetActiveSink( previousSink );
            source = null;
            previousSink = null;
         }
      }
   }
}
