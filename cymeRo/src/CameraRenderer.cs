/*
 * Renders raw camera frames into a video panel channel, and also provides a round-robin pool of
 * dispatcher threads. CameraRenderer passes each frame through an optional decode step (the
 * correction adapter) and an optional background subtraction step. It then sets the chosen buffer
 * on the rendering adapter and submits that adapter's image to the bitmap sink. The whole pass
 * runs under one lock that Dispose also takes. RoundRobinPool hands out a fixed number of lazily
 * created DispatcherThread instances in rotating order.
 */
using System;
using cytaRia;
using cymeRo.Base.VideoSource;
using zensaNix.VideoPanel;
using zensaNix;

/// <summary>
/// Buffers for the optional steps are taken from the rendering adapter once, in the constructor,
/// and reused for every frame. The plain working buffer is reallocated only when the frame size
/// changes.
/// </summary>
internal sealed class CameraRenderer : ICameraRenderingPipeline<IVideoPanelChannel>, IDisposable
{
    private readonly IVideoPanelChannel _destination;
    /// <summary>
    /// When false, the destination is left to its owner and Dispose releases only the adapters and
    /// the sink.
    /// </summary>
    private readonly bool _disposeDestination;
    private readonly ICodec _correctionAdapter;
    private readonly IBackgroundHolder _backgroundSubtractionAdapter;
    private readonly IImageSource _renderingAdapter;
    private readonly IBitmapSink _bitmapSink;
    private readonly IFrameBuffer _correctionBufferProvider;
    private readonly IFrameBuffer _backgroundSubtractionBufferProvider;
    private SyncByteBuffer _workingBuffer;
    private volatile bool _disposed;
    /// <summary>
    /// Volatile so a value set from another thread is seen by the next frame without taking the
    /// lock.
    /// </summary>
    private volatile bool _renderWithBackgroundSubtraction;
    private readonly object _syncRoot = new object(); //to prevent parallel rendering and disposal

    public CameraRenderer(IVideoPanelChannel destination, IImageSource renderingAdapter, IBitmapSink bitmapSink, ICodec correctionAdapter = null, IBackgroundHolder backgroundSubtractionAdapter = null, bool disposeDestination = false)
    {
        _destination = destination;
        _disposeDestination = disposeDestination;
        _correctionAdapter = correctionAdapter;
        _renderingAdapter = renderingAdapter;
        _bitmapSink = bitmapSink;
        _backgroundSubtractionAdapter = backgroundSubtractionAdapter;
        // Each optional adapter gets its own buffer from the rendering adapter, and only when that
        // adapter was supplied.
        if (correctionAdapter != null)
        {
            _correctionBufferProvider = renderingAdapter.GetBuffer();
        }
        if (backgroundSubtractionAdapter != null)
        {
            _backgroundSubtractionBufferProvider = renderingAdapter.GetBuffer();
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (IsDisposed)
                return;

            // Release happens under the same lock as rendering, so a frame in progress finishes
            // before the adapters go away. A second call returns early.
            DisposableHelper.SafeDispose(_correctionAdapter, _backgroundSubtractionAdapter, _renderingAdapter, _bitmapSink);
            if (_disposeDestination)
            {
                DisposableHelper.SafeDispose(_destination);
            }
            _disposed = true;
        }
    }

    public bool IsDisposed
    {
        get { return _disposed; }
    }

    public IVideoPanelChannel Destination
    {
        get { return _destination; }
    }

    public bool RenderWithBackgroundSubtraction
    {
        get
        {
            return _renderWithBackgroundSubtraction;
        }
        set
        {
            _renderWithBackgroundSubtraction = value;
        }
    }

    private bool IsRenderAdapterCorrectionCapable()
    {
        return _correctionAdapter != null;
    }

    private bool IsRenderAdapterBackgroundSubtractionCapable()
    {
        return _backgroundSubtractionAdapter != null;
    }

    public void Render(byte[] buffer, int bufferOffset, int bufferSize)
    {
        ProcessFrameBuffer(buffer, bufferOffset, bufferSize, false);
    }

    /// <summary>
    /// This overload runs background subtraction whenever an adapter exists, to report the live
    /// pixel count. The displayed image still follows RenderWithBackgroundSubtraction. The count is
    /// null without a background subtraction adapter.
    /// </summary>
    public void Render(byte[] buffer, int bufferOffset, int bufferSize, out double? liveBackgroundSubtractionPixelCount)
    {
        liveBackgroundSubtractionPixelCount = ProcessFrameBuffer(buffer, bufferOffset, bufferSize, true);
    }

    private double? ProcessFrameBuffer(byte[] buffer, int bufferOffset, int bufferSize, bool alwaysRenderWithBackgroundSubtraction)
    {
        lock (_syncRoot)
        {
            // Checked under the lock, so a Render that waited for a racing Dispose does not run on
            // the disposed adapters.
            if (IsDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            // The steps run in fixed order: obtain the frame bytes, optionally subtract the
            // background, set the result on the rendering adapter, then submit the adapter's
            // image.
            var workingBuffer = RenderToWorkingBuffer(buffer, bufferOffset, bufferSize);
            var renderBuffer = ApplyCorrectionOnRenderBufferIfNeeded(workingBuffer, alwaysRenderWithBackgroundSubtraction, out var backgroundSubtractionPixelCount);
            _renderingAdapter.SetBuffer(renderBuffer);
            _bitmapSink.Submit(_renderingAdapter.GetImage());
            return backgroundSubtractionPixelCount;
        }
    }

    private IFrameBuffer RenderToWorkingBuffer(byte[] buffer, int bufferOffset, int bufferSize)
    {
        if (IsRenderAdapterCorrectionCapable())
        {
            // With a decoder, the input is decoded straight into the preallocated correction
            // buffer. Offset and size then describe the encoded bytes rather than a raw frame.
            _correctionBufferProvider.Subscribe(target => _correctionAdapter.Decode(buffer, bufferOffset, bufferSize, target));
            return _correctionBufferProvider;
        }
        // A frame that spans the whole array is passed to a new SyncByteBuffer instead of being
        // copied into _workingBuffer.
        if (bufferOffset == 0 && bufferSize == buffer.Length)
        {
            return new SyncByteBuffer(buffer);
        }
        // For example, offset 16 and size 1000 in a 2048-byte array allocate a 1000-byte working
        // buffer (kept until the size changes) and copy bytes 16 to 1015 into it.
        if (_workingBuffer == null || _workingBuffer.Size != bufferSize)
        {
            _workingBuffer = new SyncByteBuffer(bufferSize);
        }
        _workingBuffer.Subscribe(ctx => Buffer.BlockCopy(buffer, bufferOffset, ctx, 0, bufferSize));
        return _workingBuffer;
    }

    private IFrameBuffer ApplyCorrectionOnRenderBufferIfNeeded(IFrameBuffer workingBuffer, bool alwaysRenderWithBackgroundSubtraction, out double? backgroundSubtractionPixelCount)
    {
        if (IsRenderAdapterBackgroundSubtractionCapable())
        {
            // With RenderWithBackgroundSubtraction false and the counting overload, subtraction
            // still runs to produce the count, but the unmodified working buffer is returned for
            // display.
            if (RenderWithBackgroundSubtraction || alwaysRenderWithBackgroundSubtraction)
            {
                double pixelCount = 0;
                workingBuffer.Subscribe(buffer =>
                {
                    _backgroundSubtractionBufferProvider.Subscribe(target => _backgroundSubtractionAdapter.SubtractBackground(buffer, buffer.Length, target, out pixelCount));
                });
                // pixelCount is written inside the nested callbacks, and this read picks up their
                // result once they have run.
                backgroundSubtractionPixelCount = pixelCount;
                return RenderWithBackgroundSubtraction ? _backgroundSubtractionBufferProvider : workingBuffer;
            }
        }
        // Without a background subtraction adapter, or when neither flag asks for subtraction, the
        // count is null and the frame is shown as produced.
        backgroundSubtractionPixelCount = null;
        return workingBuffer;
    }
}

/// <summary>
/// Hands out DispatcherThread instances in strict rotation over a fixed number of slots. Each
/// slot's instance is created the first time that slot comes up.
/// </summary>
internal sealed class RoundRobinPool : IDisposable
{
    private readonly int _maxParallelCallsCount;
    private readonly DispatcherThread[] _buffers;
    private int _bufferIndex;

    private readonly object _syncRoot = new object();

    public RoundRobinPool(int maxParallelCallsCount = -1)
    {
        // A count of zero or less, including the default -1, falls back to
        // Environment.ProcessorCount.
        _maxParallelCallsCount = maxParallelCallsCount <= 0 ? Environment.ProcessorCount : maxParallelCallsCount;
        _buffers = new DispatcherThread[_maxParallelCallsCount];
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            // Only slots that were actually created are disposed.
            foreach (var buffer in _buffers)
            {
                if (buffer != null)
                    buffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns the next queue in turn, creating it if needed
    /// </summary>
    public DispatcherThread Acquire()
    {
        lock (_syncRoot)
        {
            // With three slots, successive calls return slots 0, 1, 2, 0, 1 and so on, so each
            // thread is shared by every third caller.
            if (_buffers[_bufferIndex] == null)
            {
                _buffers[_bufferIndex] = new DispatcherThread();
            }
            var ret = _buffers[_bufferIndex];
            _bufferIndex++;
            if (_bufferIndex >= _maxParallelCallsCount)
            {
                _bufferIndex = 0;
            }
            return ret;
        }
    }
}
