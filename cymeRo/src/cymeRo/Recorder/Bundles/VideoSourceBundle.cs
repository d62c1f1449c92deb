/*
 * Groups a list of video sources so a recorder can drive them together. Each source is wrapped in
 * an entry that feeds its frames into two render workers, one for the primary channel and one for
 * the secondary channel. The workers render into the channels of a per-source panel screen. The
 * bundle fans mode selection, frame rate, orientation, backgrounds and start/stop out to every
 * entry and forwards each entry's status changes to its own subscribers. Compound modes are
 * indexed by an entry's position in the list. Removing or reordering sources therefore recomputes
 * the screen indices, the available compound modes and the memorized selection together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using zalleLixDepthSensorCalibration;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;
using zensaNix.VideoPanel;

namespace cymeRo.Recorder.Bundles
{
    internal sealed class VideoSourceBundle : IDisposable
    {
        public VideoSourceBundle(IEnumerable<IVideoSource> sources, ICameraRenderingPipelineFactory<IVideoPanelChannel> cameraRenderingPipelineFactory, VideoRotation videoOrientation)
        {
            // The orientation must be stored first, because ApplyOrientation at the end copies it
            // into every entry.
            videoOrientation_ = videoOrientation;
            _items.AddRange(sources.Select(i => new VideoSourceEntry(i, cameraRenderingPipelineFactory)));
            // This runs after _items is filled, because the compound modes are derived from the
            // wrapped sources in list order.
            RefreshCompoundVideoMode();
            _items.ForEach(i => i.AddStatusChangedHandler(I_PropertyChanged));
            // Each entry starts at index -1; assigning 0..n-1 here also renames each screen, since
            // SetIndex reformats the name on change.
            RefreshScreenIndices();
            // AsReadOnly wraps the live list rather than copying it, so Items reflects later
            // RemoveSource and Reorder calls.
            _itemReadOnly = _items.AsReadOnly();
            ApplyOrientation();
        }

        private static readonly TraceWriter Log = new TraceWriter(typeof(VideoSourceBundle));

        private readonly List<VideoSourceEntry> _items = new List<VideoSourceEntry>();
        /// <summary>
        /// Exposes the entries as IVideoScreenHost without letting callers modify the list.
        /// </summary>
        private readonly IEnumerable<IVideoScreenHost> _itemReadOnly;
        private readonly List<CompoundVideoMode> _allCompoundVideoModes = new List<CompoundVideoMode>();
        private CompoundVideoMode _primaryCompoundVideoMode;
        /// <summary>
        /// Stays null until SelectMode is called; RemoveSource and Reorder only rebuild it when it
        /// is set.
        /// </summary>
        private CompoundVideoMode _memorizedCompoundVideoMode;

        private EventHandler _statusChanged;
        private VideoRotation videoOrientation_;

        public IEnumerable<IVideoScreenHost> Items => _itemReadOnly;

        public IEnumerable<IVideoSource> GetSources() => _itemReadOnly.Select(s => s.GetVideoSource());

        /// <summary>
        /// Lock-free subscribe: the delegate is combined with the value read and then swapped in
        /// only if no other thread replaced it meanwhile; otherwise the loop retries against the
        /// newer value.
        /// </summary>
        public void AddChangedHandler(EventHandler handler)
        {
            for (var oldEvent = _statusChanged; ; )
            {
                var val = (EventHandler)Delegate.Combine(oldEvent, handler);
                var newEvent = Interlocked.CompareExchange(ref _statusChanged, val, oldEvent);
                if (newEvent == oldEvent)
                    break;

                oldEvent = newEvent;
            }
        }

        /// <summary>
        /// Same compare-and-swap retry as AddChangedHandler, using Delegate.Remove instead of
        /// Combine.
        /// </summary>
        public void RemoveChangedHandler(EventHandler handler)
        {
            for (var oldEvent = _statusChanged; ; )
            {
                var val = (EventHandler)Delegate.Remove(oldEvent, handler);
                var newEvent = Interlocked.CompareExchange(ref _statusChanged, val, oldEvent);
                if (newEvent == oldEvent)
                    break;

                oldEvent = newEvent;
            }
        }

        /// <summary>
        /// Relays any entry's status change to the bundle's subscribers, with the bundle as sender
        /// rather than the entry.
        /// </summary>
        private void I_PropertyChanged(object sender, EventArgs e) => DelegateHelper.RaiseEvent(this, _statusChanged);

        /// <summary>
        /// Each entry turns fps into a render interval; 0 makes the interval TimeSpan.MaxValue,
        /// which stops rendering for that source.
        /// </summary>
        public void SetFrameRate(int fps) => _items.ForEach(i => i.SetTargetFps(fps));

        public override string ToString()
        {
            var res = new StringBuilder();

            foreach (var i in _items)
                res.AppendLine(i.ToString());

            return res.ToString();
        }

        private void RefreshScreenIndices()
        {
            for (var i = 0; i < _items.Count; ++i)
                _items[i].SetIndex(i);
        }

        /// <summary>
        /// Both the mode list and the default mode are recomputed from the current sources, so this
        /// must follow any change to _items.
        /// </summary>
        private void RefreshCompoundVideoMode()
        {
            var sources = _items.Select(i => i.GetVideoSource());

            _allCompoundVideoModes.Clear();
            _allCompoundVideoModes.AddRange(VideoModeSelector.GetCompoundModes(sources));

            _primaryCompoundVideoMode = VideoModeSelector.GetDefaultCompoundMode(sources);
        }

        public void Dispose() => _items.ForEach(i => i.Dispose());

        public IEnumerable<CompoundVideoMode> GetModes() => _allCompoundVideoModes;
        public CompoundVideoMode GetCombinedMode() => _primaryCompoundVideoMode;
        public CompoundVideoMode GetSelectedMode() => _memorizedCompoundVideoMode;

        /// <summary>
        /// A selection equal to the current one is ignored, so repeated calls do not restart the
        /// sources.
        /// </summary>
        public void SelectMode(CompoundVideoMode mode)
        {
            if (_memorizedCompoundVideoMode != mode)
            {
                _memorizedCompoundVideoMode = mode;

                // Streaming is stopped before the modes change, so no source keeps streaming in
                // its old mode.
                StopAll();

                // The compound mode holds one mode per source, matched by position: element i goes
                // to the entry at index i.
                for (var i = 0; i < _items.Count; ++i)
                    _items[i].SetMode(_memorizedCompoundVideoMode[i]);

                // A null source set means every entry is started, so each one re-inits with its
                // new mode and streams again.
                ApplyActiveSources(null);
            }
        }

        public VideoRotation VideoOrientation
        {
            get => videoOrientation_;
            set
            {
                videoOrientation_ = value;

                ApplyOrientation();
            }
        }

        public IEnumerable<VideoRotation> GetOrientations() => _items.Select(i => i.GetOrientation());

        public void ApplyOrientation()
        {
            foreach (var item in _items)
                item.VideoOrientation = videoOrientation_;
        }

        /// <summary>
        /// A null or empty set restarts all entries. Otherwise only the listed sources start and
        /// the rest stop streaming. Entries are handled in parallel, each under its own lock.
        /// </summary>
        public void ApplyActiveSources(IEnumerable<IVideoSource> sourcesToRender)
        {
            var isRestarting = sourcesToRender == null || !sourcesToRender.Any();

            Parallel.ForEach(_items, i =>
            {
                if (isRestarting || sourcesToRender.Contains(i.GetVideoSource()))
                {
                    // Start initializes the source only when its mode is not yet initialized, and
                    // StartStreaming only acts once the source reports Initialized.
                    i.Start();
                    i.StartStreaming();
                }
                else
                    i.StopStreaming();
            });
        }

        public void StopAll() => Parallel.ForEach(_items, i => i.StopStreaming());

        /// <summary>
        /// The position of each background in the sequence selects the entry at the same position.
        /// </summary>
        public void SetBackgrounds(IEnumerable<TrackingState> backgrounds) =>
            Parallel.ForEach(backgrounds, (background, state, index) => _items[(int)index].Background = background);

        /// <summary>
        /// An entry whose background is already empty ignores this, because its setter skips
        /// rebuilding when both old and new values are empty.
        /// </summary>
        public void ClearBackgrounds() => Parallel.ForEach(_items, i => i.Background = TrackingState.Initial);

        public bool AnyFlagSet() => _items.Select(i => i.IsSubtractionEnabled()).FirstOrDefault();

        public void SetAllFlags(bool value) => _items.ForEach(i => i.SetSubtractionEnabled(value));

        public IEnumerable<VideoPanelScreen> GetScreens() => _items.Select(i => i.Screen);

        /// <summary>
        /// Returns null when no entry owns the screen; SingleOrDefault throws if more than one
        /// does.
        /// </summary>
        public IVideoSource FindSourceByScreen(VideoPanelScreen screen) =>
            _items.Where(i => i.Screen == screen).Select(i => i.GetVideoSource()).SingleOrDefault();

        public void RemoveSource(IVideoSource source)
        {
            for (var i = 0; i < _items.Count; ++i)
            {
                var item = _items[i];
                if (item.GetVideoSource() == source)
                {
                    // The entry is removed before the indices are refreshed, so the entries behind
                    // it shift down by one and are renamed.
                    _items.RemoveAt(i);
                    item.Dispose();
                    RefreshScreenIndices();
                    RefreshCompoundVideoMode();

                    if (_memorizedCompoundVideoMode != null)
                    {
                        var modes = _memorizedCompoundVideoMode.ToList();
                        // The removed source's slot is dropped from the memorized selection at the
                        // same position, keeping it aligned with the shortened list.
                        modes.RemoveAt(i);
                        _memorizedCompoundVideoMode = new CompoundVideoMode(modes);
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Array.Sort orders the entries by their matching keys. For example, with entries A,B,C
        /// and order 2,0,1, the sorted keys 0,1,2 give B,C,A. Each entry lands at the rank given by
        /// its key.
        /// </summary>
        public void Reorder(IEnumerable<int> order)
        {
            var items = _items.ToArray();
            Array.Sort(order.ToArray(), items);

            _items.Clear();
            _items.AddRange(items);

            RefreshScreenIndices();
            RefreshCompoundVideoMode();

            if (_memorizedCompoundVideoMode != null)
                _memorizedCompoundVideoMode = new CompoundVideoMode(_items.Select(i => i.GetMode()));
        }

        public void ResetStatistics() => _items.ForEach(i => i.ResetStatistics());

        /// <summary>
        /// Indices are zero-based, so the number shown is index + 1. A negative index, as an entry
        /// has before SetIndex, picks a separate format string. An empty model name is replaced by
        /// a resource string.
        /// </summary>
        public static string FormatScreenName(string modelName, int index)
        {
            var name = string.IsNullOrEmpty(modelName) ? EncryptedResourceLoader.GetString(382326966) : modelName;
            return string.Format(index < 0 ? EncryptedResourceLoader.GetString(382284076) : EncryptedResourceLoader.GetString(382326949), name, index + 1);
        }

        /// <summary>
        /// Renders one channel of a source on a background task. The frame event thread copies a
        /// frame into the back buffer and starts a task, but only when the previous task has
        /// finished and the render interval has elapsed; frames arriving otherwise are dropped. The
        /// task swaps the buffers under the lock, renders the front buffer outside the lock, and
        /// returns a background area measured at most once per stats interval. The caller collects
        /// that result on a later TryProcessFrame. All state is guarded by _sync.
        /// </summary>
        private sealed class RenderWorker : IDisposable
        {
            private readonly object _sync = new object();
            private readonly Stopwatch _renderTimer = new Stopwatch();
            private readonly Stopwatch _statsTimer = new Stopwatch();
            private readonly FrameBuffer _frameBuffer = new FrameBuffer();

            private ICameraRenderingPipeline<IVideoPanelChannel> _pipeline;
            private CancellationTokenSource _cancellation;
            /// <summary>
            /// Starts as an already completed task, so the first TryProcessFrame can render at
            /// once. A null value is what IsDisposed treats as disposed.
            /// </summary>
            private Task<double?> _renderTask = Task.FromResult<double?>(null);
            /// <summary>
            /// MaxValue means never render, because the render timer's elapsed time never reaches
            /// it.
            /// </summary>
            private TimeSpan _renderInterval = TimeSpan.MaxValue;
            private bool _subtractionEnabled;
            private TimeSpan _statsInterval = TimeSpan.MaxValue;
            private double? _lastBackgroundArea;

            public void Dispose()
            {
                lock (_sync)
                {
                    CancelRendering();
                    // Rendering is cancelled and awaited before the token source, task and
                    // pipeline are released, so no render is still using them.
                    DisposableHelper.SafeDisposeAndClear(ref _cancellation);
                    DisposableHelper.SafeDisposeAndClear(ref _renderTask);
                    DisposableHelper.SafeDisposeAndClear(ref _pipeline);
                }
            }

            private bool IsDisposed => _renderTask == null;

            private void ThrowIfDisposed()
            {
                if (IsDisposed)
                    throw new ObjectDisposedException(typeof(RenderWorker).Name);
            }

            public TimeSpan GetRenderInterval()
            {
                lock (_sync)
                    return _renderInterval;
            }

            /// <summary>
            /// Changing the interval restarts the timer, so the next render waits a full new
            /// interval. It also cancels any in-flight render.
            /// </summary>
            public void SetRenderInterval(TimeSpan interval)
            {
                lock (_sync)
                {
                    ThrowIfDisposed();

                    if (interval != _renderInterval)
                    {
                        _renderInterval = interval;
                        _renderTimer.Restart();
                        CancelRendering();
                    }
                }
            }

            public bool IsSubtractionEnabled()
            {
                lock (_sync)
                    return _subtractionEnabled;
            }

            public void SetSubtractionEnabled(bool value)
            {
                lock (_sync)
                    _subtractionEnabled = value;
            }

            public TimeSpan GetStatsInterval()
            {
                lock (_sync)
                    return _statsInterval;
            }

            /// <summary>
            /// Restarting the timer makes the first area measurement come one full new interval
            /// later.
            /// </summary>
            public void SetStatsInterval(TimeSpan interval)
            {
                lock (_sync)
                {
                    if (interval != _statsInterval)
                    {
                        _statsInterval = interval;
                        _statsTimer.Restart();
                    }
                }
            }

            public double? GetLastBackgroundArea()
            {
                lock (_sync)
                    return _lastBackgroundArea;
            }

            public IVideoPanelChannel GetChannel()
            {
                lock (_sync)
                    return _pipeline?.Destination;
            }

            /// <summary>
            /// The in-flight render is cancelled and awaited before the old pipeline is disposed,
            /// so Render never works on a disposed pipeline it already picked up.
            /// </summary>
            public void SetPipeline(ICameraRenderingPipeline<IVideoPanelChannel> pipeline)
            {
                lock (_sync)
                {
                    ThrowIfDisposed();
                    CancelRendering();
                    DisposableHelper.SafeDispose(_pipeline);
                    _pipeline = pipeline;
                }
            }

            /// <summary>
            /// Returns true only when this call starts a new render. Only then is
            /// GetLastBackgroundArea fresh from the previous render.
            /// </summary>
            public bool TryProcessFrame(byte[] data, int length)
            {
                lock (_sync)
                {
                    if (IsDisposed)
                        return false;

                    // The area is cleared on each call and set only from a render that ran to
                    // completion; faulted or cancelled renders, and renders that measured nothing,
                    // leave it null.
                    _lastBackgroundArea = null;

                    if (_renderTask.IsCompleted)
                    {
                        if (_renderTask.Status == TaskStatus.RanToCompletion)
                            _lastBackgroundArea = _renderTask.Result;

                        // A frame is skipped when a render is still running, there is no pipeline,
                        // or the interval has not elapsed. For example, at 30 fps the interval is
                        // about 33 ms, so frames arriving sooner are dropped.
                        if (_pipeline != null && _renderTimer.Elapsed >= _renderInterval)
                        {
                            StartRendering(data, length);
                            return true;
                        }
                    }
                }

                return false;
            }

            private void StartRendering(byte[] data, int length)
            {
                // The caller holds _sync. The back buffer is free to overwrite here, because a new
                // render only starts after the previous task completed.
                _frameBuffer.CopyFrame(data, length);

                DisposableHelper.SafeDispose(_cancellation);
                _cancellation = new CancellationTokenSource();

                DisposableHelper.SafeDispose(_renderTask);
                _renderTask = Task.Run(() => Render());
            }

            private double? Render()
            {
                // CancelRendering holds _sync while it waits for this task. Polling the lock every
                // 10 ms and checking for cancellation lets the task exit instead of deadlocking.
                while (!Monitor.TryEnter(_sync, 10))
                {
                    if (_cancellation.IsCancellationRequested)
                        return null;
                }

                ICameraRenderingPipeline<IVideoPanelChannel> pipeline;
                bool subtractionEnabled;
                bool measureArea;

                try
                {
                    pipeline = _pipeline;
                    subtractionEnabled = _subtractionEnabled;
                    // The interval is counted from the start of a render, not from frame arrival.
                    _renderTimer.Restart();

                    measureArea = _statsTimer.Elapsed >= _statsInterval;
                    if (measureArea)
                        _statsTimer.Restart();

                    // The swap makes the frame just copied by StartRendering the front buffer,
                    // which only this task reads.
                    _frameBuffer.Swap();
                }
                finally
                {
                    Monitor.Exit(_sync);
                }

                if (_cancellation.IsCancellationRequested)
                    return null;

                // Rendering happens outside the lock, so incoming frames and setters are not
                // blocked while a frame is drawn.
                if (pipeline != null && !pipeline.IsDisposed)
                {
                    double? area = null;
                    pipeline.RenderWithBackgroundSubtraction = subtractionEnabled;

                    _frameBuffer.ReadFrame((data, length) =>
                    {
                        // Only the measuring overload fills the area. Unmeasured renders return
                        // null, which TryProcessFrame later reports as no area.
                        if (measureArea)
                            pipeline.Render(data, 0, length, out area);
                        else
                            pipeline.Render(data, 0, length);
                    });

                    return area;
                }

                return null;
            }

            /// <summary>
            /// Must be called under _sync. The Wait rethrows a faulted or cancelled task's error as
            /// an AggregateException, which is swallowed because a stopped render is the goal.
            /// </summary>
            private void CancelRendering()
            {
                if (!_renderTask.IsCompleted)
                {
                    _cancellation.Cancel();

                    try
                    {
                        _renderTask.Wait();
                    }
                    catch (AggregateException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Double buffer with two slots. CopyFrame writes to the back slot and ReadFrame reads the
        /// front slot, and Swap exchanges them, which RenderWorker does under its lock.
        /// </summary>
        private sealed class FrameBuffer
        {
            private BufferSlot _front;
            private BufferSlot _back;

            public void Swap()
            {
                var tmp = _front;
                _front = _back;
                _back = tmp;
            }

            public void CopyFrame(byte[] data, int length)
            {
                // EnsureCapacity keeps existing arrays and only grows them, so a slot may be
                // larger than its current Length.
                EnsureCapacity(length);
                Buffer.BlockCopy(data, 0, _back.Data, 0, length);
                _back.Length = length;
            }

            public void ReadFrame(Action<byte[], int> reader) => reader(_front.Data, _front.Length);

            private void EnsureCapacity(int length)
            {
                if (_back.Data == null)
                {
                    _back.Data = new byte[length];
                    return;
                }

                if (_back.Data.Length < length)
                    _back.Data = new byte[Math.Max(length, _back.Length * 2)];
            }

            /// <summary>
            /// A struct accessed through fields, so assignments to _back.Data and _back.Length
            /// change the slot itself.
            /// </summary>
            private struct BufferSlot
            {
                public byte[] Data;
                public int Length;
            }
        }

        /// <summary>
        /// Wraps one video source. It subscribes to the source's primary and secondary frame
        /// events, passes frames of the current mode to the two render workers, records frame
        /// statistics, and owns the panel screen whose channels are the workers' pipeline
        /// destinations. _sync guards the lifecycle, background, index and screen. _modeSync guards
        /// only the mode and its initialized flag, so frame handlers can read the mode without
        /// waiting on _sync. When both are taken, _sync comes first.
        /// </summary>
        private sealed class VideoSourceEntry : IVideoScreenHost, IDisposable
        {
            private readonly IVideoSource _videoSource;
            private readonly VideoSourceStatistics _statistics;
            private readonly VideoPanelScreen _screen;
            private readonly object _sync = new object();
            private readonly object _modeSync = new object();
            private readonly ICameraRenderingPipelineFactory<IVideoPanelChannel> _pipelineFactory;
            private readonly RenderWorker _primaryWorker;
            private readonly RenderWorker _secondaryWorker;
            private VideoMode _mode;
            private bool _isInitialized;
            private int _index;
            private TrackingState _background;
            private EventHandler _statusChanged;
            private VideoRotation _videoOrientation;

            public VideoSourceEntry(IVideoSource videoSource, ICameraRenderingPipelineFactory<IVideoPanelChannel> pipelineFactory)
            {
                var primaryWorker = new RenderWorker();
                // Both workers start with an interval of MaxValue, so nothing renders until
                // SetTargetFps sets a frame rate.
                primaryWorker.SetRenderInterval(TimeSpan.MaxValue);
                // Only the primary worker measures background area, once per second; the secondary
                // interval of MaxValue never triggers a measurement.
                primaryWorker.SetStatsInterval(TimeSpan.FromSeconds(1));
                _primaryWorker = primaryWorker;

                var secondaryWorker = new RenderWorker();
                secondaryWorker.SetRenderInterval(TimeSpan.MaxValue);
                secondaryWorker.SetStatsInterval(TimeSpan.MaxValue);
                _secondaryWorker = secondaryWorker;

                _index = -1;

                // A source with no current mode yet gives the statistics a rate of 0.
                var fps = videoSource.CurrentMode != null ? videoSource.CurrentMode.FramesPerSecond : 0;
                _statistics = new VideoSourceStatistics(0.1, 300, 30, fps, 0.75, 0.35);

                _videoSource = videoSource;
                _pipelineFactory = pipelineFactory;

                videoSource.PrimaryFrameReady += OnPrimaryFrameReady;
                videoSource.SecondaryFrameReady += OnSecondaryFrameReady;
                videoSource.StatusChanged += OnVideoSourceStatusChanged;
                VideoSourceExtensions.AddPropertyChangedHandler(videoSource, OnVideoSourcePropertyChanged);

                _screen = new VideoPanelScreen
                {
                    Name = FormatScreenName(videoSource.ModelName, _index),
                    Layout = VideoPanelScreenLayout.SideBySide
                };
            }

            public void Dispose()
            {
                lock (_sync)
                {
                    // The source is stopped and deinitialized only when its status is not Ready.
                    if (_videoSource.Status != VideoSourceStatus.Ready)
                    {
                        _videoSource.StopStreaming();
                        _videoSource.Deinit();
                    }

                    _videoSource.PrimaryFrameReady -= OnPrimaryFrameReady;
                    _videoSource.SecondaryFrameReady -= OnSecondaryFrameReady;
                    _videoSource.StatusChanged -= OnVideoSourceStatusChanged;
                    VideoSourceExtensions.RemovePropertyChangedHandler(_videoSource, OnVideoSourcePropertyChanged);

                    // Disposing the workers cancels and awaits any running render before their
                    // pipelines are released.
                    _primaryWorker.Dispose();
                    _secondaryWorker.Dispose();
                }
            }

            public IVideoSource GetVideoSource() => _videoSource;

            public int GetIndex()
            {
                lock (_sync)
                    return _index;
            }

            public void SetIndex(int index)
            {
                lock (_sync)
                {
                    if (_index != index)
                    {
                        _index = index;
                        // The name is reformatted only when the index actually changes.
                        _screen.Name = FormatScreenName(_videoSource.ModelName, _index);
                    }
                }
            }

            public VideoMode GetMode()
            {
                lock (_modeSync)
                    return _mode;
            }

            public void SetMode(VideoMode mode)
            {
                lock (_sync)
                {
                    lock (_modeSync)
                    {
                        if (mode != _mode)
                        {
                            _mode = mode;
                            // A new mode clears the initialized flag, so the next Start calls Init
                            // with it.
                            _isInitialized = false;
                        }
                    }

                    // The background is reset and the pipelines are rebuilt with new channels even
                    // when the mode is unchanged.
                    _background = TrackingState.Initial;
                    RebuildPipelines(false);
                }
            }

            public TrackingState Background
            {
                get
                {
                    lock (_sync)
                        return _background;
                }
                set
                {
                    lock (_sync)
                    {
                        // Setting an empty background over an empty one is skipped. Any other
                        // change rebuilds the pipelines, reusing the existing channels so the
                        // screen keeps the same destinations.
                        if (!value.AreBothEmpty() || !_background.AreBothEmpty())
                        {
                            _background = value;
                            RebuildPipelines(true);
                            // Area statistics from the previous background no longer apply after
                            // the change.
                            _statistics.ResetBackgroundArea();
                        }
                    }
                }
            }

            public bool IsSubtractionEnabled() => _primaryWorker.IsSubtractionEnabled();

            public void SetSubtractionEnabled(bool value)
            {
                _primaryWorker.SetSubtractionEnabled(value);
                _secondaryWorker.SetSubtractionEnabled(value);
            }

            private void RebuildPipelines(bool reuseChannels)
            {
                var mode = GetMode();

                var primary = CreatePipeline(_primaryWorker, mode.PrimaryChannelDescriptor, _background.GetPrimaryValue(), reuseChannels);
                _screen.PrimaryChannel = primary.Destination;

                if (mode.HasSecondaryChannel)
                {
                    var secondary = CreatePipeline(_secondaryWorker, mode.SecondaryChannelDescriptor, _background.GetSecondaryValue(), reuseChannels);
                    _screen.SecondaryChannel = secondary.Destination;
                    return;
                }

                // Without a secondary channel, the secondary worker's pipeline is removed, so its
                // frames are no longer rendered.
                _secondaryWorker.SetPipeline(null);
                _screen.SecondaryChannel = null;
            }

            private ICameraRenderingPipeline<IVideoPanelChannel> CreatePipeline(RenderWorker worker, ChannelDescriptor channel, PixelBufferPair background, bool reuseChannel)
            {
                var descriptor = RenderChannelDescriptor.FromVideoSource(_videoSource, channel);
                // When the channel is reused, the new pipeline draws into the worker's current
                // destination instead of a new one.
                var destination = reuseChannel ? worker.GetChannel() : null;

                // An empty background pair gives a pipeline without background. Otherwise only the
                // pair's primary buffer is passed to the factory.
                var pipeline = background.IsEmpty()
                    ? _pipelineFactory.CreateWithoutBackground(descriptor, destination)
                    : _pipelineFactory.CreateWithBackground(descriptor, background.primary, destination);

                pipeline.Destination.Name = channel.Name;
                // SetPipeline disposes the worker's previous pipeline after stopping any render in
                // progress.
                worker.SetPipeline(pipeline);

                return pipeline;
            }

            public void Start()
            {
                lock (_sync)
                {
                    // A source that is already streaming is left alone, so its statistics are not
                    // reset mid-stream.
                    if (_videoSource.Status == VideoSourceStatus.Streaming)
                        return;

                    VideoMode mode;
                    bool isInitialized;

                    lock (_modeSync)
                    {
                        mode = _mode;
                        isInitialized = _isInitialized;
                    }

                    // Statistics restart with the frame rate of the mode about to be used.
                    _statistics.Reset(mode.FramesPerSecond);

                    if (!isInitialized)
                    {
                        _videoSource.Init(mode);

                        if (_videoSource.Status == VideoSourceStatus.Initialized)
                        {
                            lock (_modeSync)
                            {
                                // The flag is set only if the source reached Initialized and the
                                // mode is still the one passed to Init. If not, the next Start
                                // retries.
                                if (_mode == mode)
                                    _isInitialized = true;
                            }
                        }
                    }
                }
            }

            public IVideoSourceStatistics Statistics => _statistics;

            public void ResetStatistics()
            {
                lock (_sync)
                {
                    var mode = GetMode();
                    _statistics.Reset(mode != null ? mode.FramesPerSecond : 0);
                }
            }

            public VideoPanelScreen Screen
            {
                get
                {
                    lock (_sync)
                        return _screen;
                }
            }

            public void StopStreaming()
            {
                lock (_sync)
                {
                    if (_videoSource.Status == VideoSourceStatus.Streaming)
                        _videoSource.StopStreaming();
                }
            }

            /// <summary>
            /// This does nothing unless the source is Initialized, so Start must have succeeded
            /// first.
            /// </summary>
            public void StartStreaming()
            {
                lock (_sync)
                {
                    if (_videoSource.Status == VideoSourceStatus.Initialized)
                        _videoSource.StartStreaming();
                }
            }

            public void AddStatusChangedHandler(EventHandler handler)
            {
                for (var oldEvent = _statusChanged; ; )
                {
                    var val = (EventHandler)Delegate.Combine(oldEvent, handler);
                    var newEvent = Interlocked.CompareExchange(ref _statusChanged, val, oldEvent);
                    if (newEvent == oldEvent)
                        break;

                    oldEvent = newEvent;
                }
            }

            public void RemoveStatusChangedHandler(EventHandler handler)
            {
                for (var oldEvent = _statusChanged; ; )
                {
                    var val = (EventHandler)Delegate.Remove(oldEvent, handler);
                    var newEvent = Interlocked.CompareExchange(ref _statusChanged, val, oldEvent);
                    if (newEvent == oldEvent)
                        break;

                    oldEvent = newEvent;
                }
            }

            /// <summary>
            /// Converts the render interval back to a rate. For example, 1/30 s gives 30. An
            /// interval of MaxValue gives a value that rounds to 0.
            /// </summary>
            public int GetFramesPerSecond() => (int)Math.Round(1.0 / _primaryWorker.GetRenderInterval().TotalSeconds);

            public void SetTargetFps(int fps)
            {
                lock (_sync)
                {
                    // For example, 25 fps gives an interval of 40 ms, while 0 gives MaxValue,
                    // which stops rendering.
                    var interval = fps != 0 ? TimeSpanHelper.FromSecondsPrecise(1.0 / fps) : TimeSpan.MaxValue;

                    _primaryWorker.SetRenderInterval(interval);
                    _secondaryWorker.SetRenderInterval(interval);

                    // A positive rate re-points the screen at the workers' current channels. The
                    // secondary channel is null when the worker has no pipeline.
                    if (fps > 0)
                    {
                        _screen.PrimaryChannel = _primaryWorker.GetChannel();
                        _screen.SecondaryChannel = _secondaryWorker.GetChannel();
                    }
                }
            }

            public override string ToString()
            {
                var area = _statistics.CurrentBackgroundArea;

                // The area text is null when no area has been measured yet.
                return string.Format(EncryptedResourceLoader.GetString(382285394),
                    _videoSource.Status,
                    _statistics.CurrentFramesPerSecond,
                    _statistics.CurrentBadFramesPerSecond,
                    _statistics.CurrentFrameGapsPerSecond,
                    _statistics.TotalBadFrames,
                    _statistics.TotalFrameGaps,
                    area.HasValue ? area.Value.ToString(EncryptedResourceLoader.GetString(382284061)) + EncryptedResourceLoader.GetString(382284052) : null);
            }

            private void OnVideoSourceStatusChanged(object sender, EventArgs e) => DelegateHelper.RaiseEvent(this, _statusChanged);

            private void OnPrimaryFrameReady(object sender, FrameReadyArgs e)
            {
                var mode = GetMode();
                // Frames whose resolution or format differ from the current mode are ignored
                // without counting, as are all frames while no mode is set.
                if (mode == null || mode.PrimaryChannelDescriptor == null
                    || mode.PrimaryChannelDescriptor.Resolution != e.Resolution
                    || mode.PrimaryChannelDescriptor.Format != e.Format)
                    return;

                if (e.DataOrNull == null)
                {
                    // A frame event without data is counted as a bad frame and not rendered.
                    _statistics.RegisterBadFrame();
                    return;
                }

                // Every matching frame is counted, including frames the worker drops because a
                // render is still running.
                _statistics.RegisterGoodFrame(e.TimeMilliseconds, e.FrameNumber);

                if (_primaryWorker.TryProcessFrame(e.DataOrNull, e.DataLength))
                {
                    // The area belongs to the render that just finished. It is read only when a
                    // new render starts, so each finished render is recorded at most once.
                    var area = _primaryWorker.GetLastBackgroundArea();
                    if (area.HasValue)
                        _statistics.RegisterBackgroundArea(area.Value);
                }

                // Raised for each matching primary frame with data, which the bundle relays to its
                // subscribers.
                DelegateHelper.RaiseEvent(this, _statusChanged);
            }

            private void OnSecondaryFrameReady(object sender, FrameReadyArgs e)
            {
                var mode = GetMode();
                if (mode == null || mode.SecondaryChannelDescriptor == null
                    || mode.SecondaryChannelDescriptor.Resolution != e.Resolution
                    || mode.SecondaryChannelDescriptor.Format != e.Format)
                    return;

                // Secondary frames are only rendered; they update no statistics and raise no
                // event.
                if (e.DataOrNull != null)
                    _secondaryWorker.TryProcessFrame(e.DataOrNull, e.DataLength);
            }

            public VideoRotation VideoOrientation
            {
                get => _videoOrientation;
                set
                {
                    _videoOrientation = value;
                    UpdateScreenRotation();
                }
            }

            /// <summary>
            /// When the source's wrapped boolean value is true, the bundle orientation is flipped
            /// vertically for this source.
            /// </summary>
            public VideoRotation GetOrientation() =>
                VideoSourceExtensions.GetWrappedBooleanValue(_videoSource)
                    ? VideoRotationExtensions.FlipVertically(_videoOrientation)
                    : _videoOrientation;

            private void UpdateScreenRotation() => _screen.RotationDegrees = VideoRotationExtensions.ToDegrees(GetOrientation());

            /// <summary>
            /// A property change on the source can change what GetOrientation returns, so the
            /// screen rotation is recomputed.
            /// </summary>
            private void OnVideoSourcePropertyChanged(object sender, EventArgs e) => UpdateScreenRotation();
        }
    }
}
