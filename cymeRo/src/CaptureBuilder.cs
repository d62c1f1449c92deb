/*
 * Builds a frame cursor over a recorded capture. It opens a FramePlayer, seeks it to the range
 * start, attaches an optional audio pump and a stream session chosen by the position grid, then
 * hands all three to FrameCursor. A one-cell grid produces an ImageSource2, which swaps the
 * matching DeviceSource's active sink for a loaded background bitmap; larger grids go to
 * PixelGridConverter. Sources are matched to grid cells by vendor and product id through
 * TargetFilter. FrameCursor steps the player one frame at a time up to the range end, bracketing
 * each seek with session Initialize and Stop and then pumping audio.
 */
using System.Collections.Generic;
using System.Linq;
using cytaRia.Imaging;
using NAudio.Wave;

static class CaptureBuilder
{
    static public IIndexedFrame CreateSequence( IFrameSource frameSource, OptionalGrid positions, IBitmapLoader placement, IAudioStreamFactory audioFactory, CodecFactory codecFactory, FrameRange range )
    {
        // If a later step throws, the catch blocks dispose what was built so far; on success,
        // ownership passes to FrameCursor.
        FramePlayer source = CreateCapture( frameSource, codecFactory );
        source.FrameIndex = range.GetStart();
        try
        {
            // This is null when the source has no audio device info, so the null-conditional calls
            // here and in FrameCursor skip audio entirely.
            DoubleBufferedPump microphone = CreateAudioPump( frameSource, audioFactory );
            IStreamSession2 channel = CreateSource( source.GetTracks().OfType<DeviceSource>(), positions, placement );
            try
            {
                // Primes audio for the start frame before the cursor is returned, matching what
                // SeekTo does after each later move.
                microphone?.Pump();
                return new FrameCursor( range.GetEnd(), source, channel, microphone );
            }
            catch
            {
                channel.Dispose();
                throw;
            }
        }
        catch
        {
            // This outer catch also covers failures in CreateAudioPump and CreateSource, which run
            // before the inner try.
            source.Dispose();
            throw;
        }
    }

    static public FramePlayer CreateCapture(IFrameSource videoDecoder, CodecFactory frameBufferFactory)
    {
        return new FramePlayer( videoDecoder, frameBufferFactory, null, false ) { HideBackground = false };
    }

    static private DoubleBufferedPump CreateAudioPump( IFrameSource frameSource, IAudioStreamFactory audioFactory )
    {
        // A null result means the capture has no audio, so no pump is built.
        DeviceInfo2 info = DeviceInfo2.Create( frameSource );
        if (info == null)
            return null;
        WaveFormat format = WaveStreamFactory.CreateWaveFormat( info.Info() );
        // The pump reads through info.Read and writes into a sample writer made for the wave
        // format derived from the same info.
        return new DoubleBufferedPump( info.Read, audioFactory.CreateSampleWriter( format ) );
    }

    public static IStreamSession2 CreateSource( IEnumerable<DeviceSource> sources, OptionalGrid positions, IBitmapLoader placement )
    {
        // In a 1x1 grid the cell is read with .Value, so an empty cell throws
        // InvalidOperationException here instead of being skipped.
        if (positions.GetRowCount() == 1 && positions.GetColumnCount() == 1)
        {
            FrameSize? p = positions[ 0, 0 ];
            DeviceSource s = FindSource( sources, p.Value );
            // The background bitmap takes its width, height and format from the source's settings
            // and is loaded using its firmware version.
            BitmapInfo bitmapInfo = new BitmapInfo() { Width = s.GetSettingsWidth(), Height = s.GetSettingsHeight(), Format = s.GetBitmapFormat() };
            var background = placement.LoadBitmap( bitmapInfo, s.GetFirmwareVersion() );
            return ImageSource2.Create( s, background );
        }
        // Rows index the first dimension and columns the second.
        var grid = new DeviceSource[ positions.GetRowCount(), positions.GetColumnCount() ];
        // Empty cells stay null in the grid, while a filled cell with no matching source throws.
        for (int row = 0; row < positions.GetRowCount(); row++)
            for (int column = 0; column < positions.GetColumnCount(); column++)
                grid[ row, column ] = FindSource( sources, positions, row, column );

        return PixelGridConverter.Create( grid, placement );
    }

    static private DeviceSource FindSource( IEnumerable<DeviceSource> sourcesFlattened, FrameSize position )
    {
        TargetFilter filter = new TargetFilter();
        filter.Position = position;
        // SingleOrDefault throws InvalidOperationException if more than one source matches. When
        // none matches, the null result becomes an InvalidOperationException formatted with the
        // position's width and height.
        DeviceSource source = sourcesFlattened.SingleOrDefault( filter.Matches );
        if (source == null)
            throw new System.InvalidOperationException( string.Format( EncryptedResourceLoader.GetString( 382322353 ), filter.Position.Width(), filter.Position.Height() ) );
        return source;
    }

    static private DeviceSource FindSource( IEnumerable<DeviceSource> sourcesFlattened, OptionalGrid positions, int x, int y )
    {
        // x is the row and y the column; the message reports them one-based, so cell [0, 2]
        // appears as 1, 3 and carries the inner exception's message.
        FrameSize? p = positions[ x, y ];
        if ( !p.HasValue )
            return null;
        try
        {
            return FindSource( sourcesFlattened, p.Value );
        }
        catch ( System.InvalidOperationException ex )
        {
            throw new System.InvalidOperationException( string.Format( EncryptedResourceLoader.GetString( 382322180 ), x + 1, y + 1, ex.Message ) );
        }
    }

    /// <summary>
    /// Dispose disposes the session and player, while Release only releases the session and audio
    /// pump.
    /// </summary>
    private sealed class FrameCursor : IIndexedFrame, IReleasable, System.IDisposable
    {
        /// <summary>
        /// This is an inclusive end: with the player at 9 and lastFrameIndex 10, MoveNext seeks to
        /// 10 and returns true.
        /// </summary>
        private readonly int lastFrameIndex;
        private readonly FramePlayer player;
        private readonly IStreamSession2 session;
        private readonly DoubleBufferedPump audioPump;

        public FrameCursor(int lastFrameIndex, FramePlayer player, IStreamSession2 session, DoubleBufferedPump audioPump)
        {
            this.lastFrameIndex = lastFrameIndex;
            this.player = player;
            this.session = session;
            this.audioPump = audioPump;
        }

        public int FrameIndex
        {
            get
            {
                return player.FrameIndex;
            }
        }

        /// <summary>
        /// Advances to the next frame and returns true while frames remain.
        /// With lastFrameIndex 10 and the player at 10, it returns false and does not move.
        /// </summary>
        public bool MoveNext()
        {
            int nextFrame = player.FrameIndex + 1;
            if (nextFrame <= lastFrameIndex)
            {
                SeekTo( nextFrame );
                return true;
            }

            return false;
        }

        private void SeekTo(int frameIndex)
        {
            // Audio is pumped only after the player has reached the new frame and the session has
            // been stopped.
            session.Initialize();
            player.FrameIndex = frameIndex;
            session.Stop();
            audioPump?.Pump();
        }

        public void Release()
        {
            session.Release();
            audioPump?.Release();
        }

        public void Dispose()
        {
            session.Dispose();
            player.Dispose();
        }
    }

    private sealed class ImageSource2 : IStreamSession2, IReleasable, System.IDisposable
    {
        private DeviceSource source;
        private IBitmapSink processor;
        /// <summary>
        /// Holds the sink that was active before Create, so Dispose can put it back.
        /// </summary>
        private IFrameSink originalProcessor;

        private ImageSource2(DeviceSource source, IBitmapSink processor, IFrameSink originalProcessor)
        {
            this.source = source;
            this.processor = processor;
            this.originalProcessor = originalProcessor;
        }

        static public ImageSource2 Create(DeviceSource source, IBitmapSink processor)
        {
            // The current sink is read before SetActiveSink installs processor, which keeps the
            // sink Dispose restores.
            IFrameSink src = source.GetActiveSink();
            source.SetActiveSink( processor );
            return new ImageSource2( source, processor, src );
        }

        /// <summary>
        /// Initialize and Stop do nothing, so the sink swap made in Create stays in place for the
        /// whole session.
        /// </summary>
        public void Initialize()
        {
        }

        public void Stop()
        {
        }

        public void Release()
        {
            var s = processor as IReleasable;
            s?.Release();
        }

        public void Dispose()
        {
            if (source != null)
            {
                source.SetActiveSink( originalProcessor );
                // Clearing the fields makes a second Dispose call do nothing.
                source = null;
                originalProcessor = null;
            }

            if (processor != null)
            {
                // The processor is disposed only when it implements IDisposable.
                if (processor is System.IDisposable d)
                    d.Dispose();

                processor = null;
            }
        }
    }

    private sealed class TargetFilter
    {
        public FrameSize Position;
        internal bool Matches(DeviceSource ssf)
        {
            // The position's Width is compared to the vendor id and its Height to the product id.
            return ssf.GetVendorId() == this.Position.Width() && ssf.GetProductId() == this.Position.Height();
        }
    }
}
