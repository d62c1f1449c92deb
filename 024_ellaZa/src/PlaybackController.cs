/*
 * Plays a recorded session frame by frame, handing each frame's reader to every camera device
 * built from the session's containers. Play, Pause and Stop change the playback state under
 * _stateLock and replace a PlaybackClock. The clock's background thread advances the position on a
 * wall-clock schedule and calls back into UpdatePosition, which loads the frame through PageCache
 * and raises the position-changed event. PageCache serves frames from cached copies or straight
 * from the session under its monitor, and preloads ahead of the clock on its own thread. An
 * optional offset makes PageLoadWorker load a second position ahead of the current one. When the
 * session has an audio container that the filter factory accepts, the clock also writes each
 * played frame's audio chunk through ChunkWriter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cytaRia;

/// <summary>
/// Controls playback of a recorded session with frame caching and optional audio output.
/// </summary>
internal sealed class PlaybackController : IDisposable {
  private readonly static TraceWriter ClassTrace = new TraceWriter(typeof(PlaybackController));
  /// <summary>
  /// Shared with each PlaybackClock, which reads it directly to preload frames and to stop the
  /// loader thread when it ends.
  /// </summary>
  private readonly PageCache _pageCache;
  /// <summary>
  /// Both stay null unless a filter factory was given and the session has an audio container whose
  /// header the factory accepted; IsRecording relies on that.
  /// </summary>
  private readonly IFilterFactory _filterFactory;
  private readonly ChunkLocator _chunkLocator;
  private readonly ReadOnlyCollection<ICameraDevice> _devices;
  private readonly double _frameRate;
  private volatile bool _isSuspended;
  /// <summary>
  /// Copied by each new PlaybackClock when it is built: when true the clock keeps to wall-clock
  /// time and skips frames when behind, when false it shows every frame.
  /// </summary>
  private volatile bool _isActive = true;
  private double _speed = 1.0;
  private bool _isPaused;
  /// <summary>
  /// Starts at -1 so the first ForcePosition(0) counts as a change; written under _positionLock but
  /// read without a lock.
  /// </summary>
  private volatile int _position = -1;
  private readonly Object _positionLock = new Object();
  protected int lastPosition = -1;
  /// <summary>
  /// Distance from the current position to the look-ahead position handed to PageLoadWorker; zero
  /// turns that path off. Guarded by _offsetLock, which UpdatePosition always takes before
  /// _positionLock.
  /// </summary>
  protected int offset;
  private readonly Object _offsetLock = new Object();
  private PageLoadWorker _loadWorker;
  private EventHandler _positionChanged;
  private volatile PlaybackState _state;
  private EventHandler _stateChanged;
  private EventHandler _stateFinished;
  private IOException _stateLastOpenError;
  /// <summary>
  /// Non-null only between StartClock and Stop; every Play or Pause replaces it with a fresh clock
  /// under _stateLock.
  /// </summary>
  private PlaybackClock _clock;
  private readonly Object _stateLock = new Object();

  /// <summary>
  /// Order matters: _pageCache must exist before GetDevices subscribes OnDeviceStateChanged and
  /// before ForcePosition(0) loads the first frame.
  /// </summary>
  public PlaybackController(IFrameSession session, CodecRegistry matcher, IFilterFactory filterFactory = null, bool strict = false) {
    // An empty session is rejected because the cache size, the duration and the position clamping
    // in RestoreState all assume at least one frame.
    if (session.GetFrameCount() == 0)
      throw new InvalidOperationException(StringLookup.GetString(-1322484509));

    _pageCache = new PageCache(session, GetCacheSize(session));
    _frameRate = session.GetVideoFrame().GetFrameRate();
    _devices = GetDevices(session, matcher, strict);

    if (filterFactory != null) {
      _chunkLocator = ChunkLocator.Locate(session);
      if (_chunkLocator != null) {
        try {
          // Creates and immediately disposes a smoother as a probe; if the header values cannot
          // build one, audio is turned off by dropping the locator, and _filterFactory then stays
          // null too.
          filterFactory.CreateSmoother(_chunkLocator.GetHeader().GetTop(), _chunkLocator.GetHeader().GetRight(), _chunkLocator.GetHeader().GetLeft()).Dispose();
        } catch (Exception ex) {
          ClassTrace.Warning(ex, StringLookup.GetString(-1322484702));
          _chunkLocator = null;
        }
      }
      _filterFactory = _chunkLocator == null ? null : filterFactory;
    }

    // Loads frame 0 into every device and raises the position-changed event.
    ForcePosition(0);
  }

  /// <summary>
  /// Gets the number of frames kept in the cache (about three seconds of video).
  /// </summary>
  private static int GetCacheSize(IFrameSession session) {
    // Example: at 30 frames per second the cache holds ceil(90.0) = 90 frames, or fewer for a
    // shorter session, such as 50 for a 50-frame session.
    return Math.Min(session.GetFrameCount(), (int)Math.Ceiling(3.0 * session.GetVideoFrame().GetFrameRate()));
  }

  /// <summary>
  /// Creates camera devices for all supported items of the session.
  /// </summary>
  private ReadOnlyCollection<ICameraDevice> GetDevices(IFrameSession media, CodecRegistry matcher, bool strict) {
    // Container c is paired by index with skeleton group c, and each device is subscribed so that
    // a change of its state re-sends it the current frame.
    var devices = media.GetVideoFrame().GetContainers()
      .SelectMany((container, index) => CreateDevices(matcher, index, container, media.GetSkeletonFrames().GetGroups().ElementAt(index), strict))
      .ToList();
    devices.ForEach(device => device.AddStateChangedHandler(OnDeviceStateChanged));
    return devices.AsReadOnly();
  }

  private static IEnumerable<ICameraDevice> CreateDevices(CodecRegistry matcher, int containerIndex, IFrameContainer container, ISkeletonGroup group, bool strict) {
    // Item i of the container is paired with member i of the group; the index is taken before
    // unsupported codecs are filtered out, so devices keep their original item indices when
    // earlier items are skipped.
    return container.GetItems()
      .Select((item, itemIndex) => matcher.IsSupported(item.GetCodecId())
        ? matcher.Create(containerIndex, itemIndex, item, group.GetMembers().ElementAt(itemIndex), strict)
        : null)
      .Where(device => device != null);
  }

  /// <summary>
  /// 	Releases all resources used by the <see cref="PlaybackController" />.
  /// </summary>
  public void Dispose() {
    // Stopping first joins the clock thread, whose advances reach the load worker through
    // UpdatePosition.
    Stop();

    if (_loadWorker != null)
      _loadWorker.Dispose();
  }

  /// <summary>
  /// Gets a read-only list of all camera devices.
  /// </summary>
  public ReadOnlyCollection<ICameraDevice> GetItems() {
    return _devices;
  }

  /// <summary>
  /// Gets total position count.
  /// </summary>
  public int GetPageCount() {
    return _pageCache.GetCount();
  }

  /// <summary>
  /// Gets playback frame rate.
  /// </summary>
  public double GetRate() {
    return _frameRate;
  }

  /// <summary>
  /// Gets video duration.
  /// </summary>
  public TimeSpan GetElapsed() {
    // Measured from the first frame to the start of the last: 91 frames at 30 frames per second
    // give (91 - 1) / 30 = 3 seconds.
    return TimeSpanHelper.FromSecondsPrecise((GetPageCount() - 1) / GetRate());
  }

  /// <summary>
  /// Gets a value indicating whether audio output is available.
  /// </summary>
  public bool IsRecording() {
    // True only when the audio probe in the constructor succeeded; CreateOutput checks this before
    // building any audio output.
    if (_filterFactory == null)
      return false;
    else
      return _chunkLocator != null;
  }

  public bool IsSuspended() {
    return _isSuspended;
  }

  public void SetSuspended(bool suspended) {
    if (suspended != _isSuspended) {
      // The switch runs inside a Fetch of the current frame, so the streams are toggled and the
      // frame re-applied while that frame is held against eviction or session moves. Only
      // CameraStream devices are toggled; the others just get the frame again.
      _pageCache.Fetch(GetPosition(), reader => {
        foreach (var stream in GetItems().OfType<CameraStream>())
          stream.SetRunning(suspended);

        _isSuspended = suspended;
        ApplyFrame(reader);
      });
    }
  }

  public bool IsActive() {
    return _isActive;
  }

  public void SetActive(bool active) {
    // A running clock copied _isActive when it was built, so playback in either direction is
    // restarted in the same direction to give a new clock the new value; when stopped nothing more
    // is needed.
    if (active != _isActive) {
      _isActive = active;

      switch (GetState()) {
        case PlaybackState.Playing:
          Play();
          break;
        case PlaybackState.PlayingBackward:
          Pause();
          break;
      }
    }
  }

  /// <summary>
  /// Gets playback speed.
  /// </summary>
  public double GetSpeed() {
    return _speed;
  }

  public void SetSpeed(double speed) {
    _speed = speed;
    // Only reaches the audio output of a running clock; a clock started later picks the value up
    // in StartClock.
    UpdateClockValue();
  }

  public bool IsPaused() {
    return _isPaused;
  }

  public void SetPaused(bool paused) {
    _isPaused = paused;
    // Pausing sends 0 instead of the speed to the clock's audio output; the clock's frame timing
    // does not read this value.
    UpdateClockValue();
  }

  /// <summary>
  /// Gets current position.
  /// </summary>
  public int GetPosition() {
    return _position;
  }

  /// <summary>
  /// 	Moves playback to specified position.
  /// </summary>
  /// <param name="position">Position</param>
  public void ForcePosition(int position) {
    // Resetting to -1 makes UpdatePosition treat the call as a change, so the frame is reloaded
    // and the event raised even when the position is unchanged.
    _position = -1;

    UpdatePosition(position);
  }

  public void SetOffset(int value) {
    lock (_offsetLock) {
      offset = value;
    }

    lastPosition = -1;

    // Creating the worker here keeps the rule UpdatePosition relies on: offset is nonzero only
    // once a worker exists.
    if (_loadWorker == null)
      _loadWorker = new PageLoadWorker(OnLoadRequested);
  }

  public void ClearOffset() {
    lock (_offsetLock) {
      offset = 0;

      // Clearing the pending flag makes UpdatePosition load directly again, and the current frame
      // is reloaded without the look-ahead.
      if (_loadWorker != null)
        _loadWorker.ClearPending();
    }

    LoadAt(GetPosition());
  }

  public void FlushOffset() {
    lock (_offsetLock) {
      // Nothing to flush while the offset path is off; otherwise the worker is woken to load the
      // last requested position if it has not done so yet.
      if (offset == 0)
        return;
    }

    if (_loadWorker != null)
      _loadWorker.Complete();
  }

  private void UpdatePosition(int position) {
    if (position != _position) {
      // Locks are taken offset first, then position; other code taking both must keep that order.
      lock (_offsetLock) {
        lock (_positionLock) {
          _position = position;

          // With an offset, the worker may already hold this position as the previous call's
          // look-ahead: WaitFor wakes it and waits for that load, and the frame is loaded here
          // directly only if the worker finished some other position or ran out of attempts.
          if (offset == 0)
            LoadAt(position);
          else if (!_loadWorker.HasPending())
            LoadAt(position);
          else if (!_loadWorker.WaitFor(_position))
            LoadAt(position);
        }

        if (offset != 0) {
          // Queues the look-ahead without starting it; the worker runs it when the next
          // UpdatePosition calls WaitFor or FlushOffset calls Complete. Example: offset 5 at
          // position 10 requests 15, and nothing is requested if 15 is past the last frame.
          var next = _position + offset;
          if (next >= 0 && next < GetPageCount())
            _loadWorker.Request(next);
        }
      }

      // Raised only after both locks are released.
      NotifyPositionChanged(EventArgs.Empty);
    }
  }

  public void AddPositionChanged(EventHandler value) {
    // Lock-free subscribe: the combined delegate is stored only if the field still holds the value
    // it was built from, otherwise the loop retries with the newer value. Every other Add and
    // Remove method below follows the same pattern.
    EventHandler eventHandler = _positionChanged;
    EventHandler eventHandlerTemp;
    do {
      eventHandlerTemp = eventHandler;
      EventHandler eventHandlerNew = (EventHandler)Delegate.Combine(eventHandlerTemp, value);
      eventHandler = Interlocked.CompareExchange(ref _positionChanged, eventHandlerNew, eventHandlerTemp);
    } while (eventHandler != eventHandlerTemp);
  }

  public void RemovePositionChanged(EventHandler value) {
    EventHandler eventHandler = _positionChanged;
    EventHandler eventHandlerTemp;
    do {
      eventHandlerTemp = eventHandler;
      EventHandler eventHandlerNew = (EventHandler)Delegate.Remove(eventHandlerTemp, value);
      eventHandler = Interlocked.CompareExchange(ref _positionChanged, eventHandlerNew, eventHandlerTemp);
    } while (eventHandler != eventHandlerTemp);
  }

  /// <summary>
  ///   Notifies a position change.
  /// </summary>
  private void NotifyPositionChanged(EventArgs e) {
    // The handler is copied to a local so an unsubscribe on another thread between the check and
    // the call cannot turn it null.
    var eventHandler = _positionChanged;
    if (eventHandler != null)
      eventHandler(this, e);
  }

  /// <summary>
  /// 	Returns the playback time, estimated from the clock while playing.
  /// </summary>
  public TimeSpan GetBufferedTime() {
    double clockSeconds;

    lock (_stateLock) {
      // Stopped, or no clock yet, reports the start of the current frame.
      if (GetState() == PlaybackState.Stopped || _clock == null)
        return TimeSpanHelper.FromSecondsPrecise(GetPosition() / GetRate());

      clockSeconds = _clock.GetEstimatedTime().TotalSeconds;
    }

    var position = GetPosition();
    var positionSeconds = position / GetRate();
    // The clock estimate is bounded to the current frame and the duration: at 30 frames per second
    // and position 60 the result lies between 2.0 s and 61 / 30 ≈ 2.033 s, so an estimate of 2.5 s
    // gives 2.033 s and one of 1.9 s gives 2.0 s.
    return TimeSpanHelper.FromSecondsPrecise(Math.Min(Math.Min(GetElapsed().TotalSeconds, (position + 1) / GetRate()), Math.Max(positionSeconds, clockSeconds)));
  }

  /// <summary>
  /// 	Moves playback to specified time.
  /// </summary>
  /// <param name="timeSpan">Time</param>
  public void SeekTo(TimeSpan timeSpan) {
    // Floors to the frame containing the time, e.g. 1.99 s at 30 frames per second gives frame 59;
    // the result is not clamped to the frame range.
    ForcePosition((int)Math.Floor(timeSpan.TotalSeconds * GetRate()));
  }

  /// <summary>
  /// 	Gets playing status.
  /// </summary>
  public PlaybackState GetState() {
    return _state;
  }

  private void SetState(PlaybackState state) {
    if (state != _state) {
      // Stopped handlers fire only when leaving a playing state, and before _state changes, so
      // they still see the old state through GetState; state-changed handlers run after.
      if (_state == PlaybackState.PlayingBackward || _state == PlaybackState.Playing) {
        if (state == PlaybackState.Stopped)
          NotifyStateFinished(EventArgs.Empty);
      }

      _state = state;
      NotifyStateChanged(EventArgs.Empty);
    }
  }

  public void AddStateChanged(EventHandler value) {
    EventHandler eventHandler = _stateChanged;
    EventHandler eventHandlerTemp;
    do {
      eventHandlerTemp = eventHandler;
      EventHandler eventHandlerNew = (EventHandler)Delegate.Combine(eventHandlerTemp, value);
      eventHandler = Interlocked.CompareExchange(ref _stateChanged, eventHandlerNew, eventHandlerTemp);
    } while (eventHandler != eventHandlerTemp);
  }

  public void RemoveStateChanged(EventHandler value) {
    EventHandler eventHandler = _stateChanged;
    EventHandler eventHandlerTemp;
    do {
      eventHandlerTemp = eventHandler;
      EventHandler eventHandlerNew = (EventHandler)Delegate.Remove(eventHandlerTemp, value);
      eventHandler = Interlocked.CompareExchange(ref _stateChanged, eventHandlerNew, eventHandlerTemp);
    } while (eventHandler != eventHandlerTemp);
  }

  public void AddStopped(EventHandler value) {
    EventHandler eventHandler = _stateFinished;
    EventHandler eventHandlerTemp;
    do {
      eventHandlerTemp = eventHandler;
      EventHandler eventHandlerNew = (EventHandler)Delegate.Combine(eventHandlerTemp, value);
      eventHandler = Interlocked.CompareExchange(ref _stateFinished, eventHandlerNew, eventHandlerTemp);
    } while (eventHandler != eventHandlerTemp);
  }

  public void RemoveStopped(EventHandler value) {
    EventHandler eventHandler = _stateFinished;
    EventHandler eventHandlerTemp;
    do {
      eventHandlerTemp = eventHandler;
      EventHandler eventHandlerNew = (EventHandler)Delegate.Remove(eventHandlerTemp, value);
      eventHandler = Interlocked.CompareExchange(ref _stateFinished, eventHandlerNew, eventHandlerTemp);
    } while (eventHandler != eventHandlerTemp);
  }

  /// <summary>
  ///   Notifies a state change.
  /// </summary>
  private void NotifyStateChanged(EventArgs e) {
    var eventHandler = _stateChanged;
    if (eventHandler != null)
      eventHandler(this, e);
  }

  /// <summary>
  ///   Notifies a playback finish.
  /// </summary>
  private void NotifyStateFinished(EventArgs e) {
    var eventHandler = _stateFinished;
    if (eventHandler != null)
      eventHandler(this, e);
  }

  /// <summary>
  /// Gets last open error.
  /// </summary>
  public IOException GetError() {
    return _stateLastOpenError;
  }

  /// <summary>
  /// Sets last open error.
  /// </summary>
  private void SetError(IOException ex) {
    _stateLastOpenError = ex;
  }

  /// <summary>
  /// 	Starts playback.
  /// </summary>
  public void Play() {
    lock (_stateLock) {
      // Stop tears down any running clock first; the state must be set before StartClock because
      // the new clock reads it to pick its direction and its audio output.
      Stop();
      SetState(PlaybackState.Playing);
      StartClock();
    }
  }

  public void Pause() {
    lock (_stateLock) {
      Stop();
      // Same sequence as Play, but the clock runs with direction -1 and builds the resampler as
      // its audio output.
      SetState(PlaybackState.PlayingBackward);
      StartClock();
    }
  }

  /// <summary>
  /// 	Stops playback.
  /// </summary>
  public void Stop() {
    lock (_stateLock) {
      SetState(PlaybackState.Stopped);

      // Handlers are removed before joining, so a clock stopped here never reaches
      // OnClockFinished; StopThread may wait while the clock thread finishes its current sleep in
      // WaitNext.
      if (_clock != null) {
        _clock.RemoveFinished(OnClockFinished);
        _clock.RemoveAdvanced(OnClockAdvanced);
        _clock.StopThread();
        _clock = null;
      }
    }
  }

  public object SaveState() {
    var snapshot = new PlayerSnapshot();
    snapshot.state = GetState();
    snapshot.position = GetPosition();
    snapshot.isActive = IsActive();
    snapshot.isSuspended = IsSuspended();
    return snapshot;
  }

  public void RestoreState(object o) {
    var context = o as PlayerSnapshot;

    // Anything other than a snapshot from SaveState, including null, is rejected.
    if (context == null)
      throw new ArgumentOutOfRangeException(StringLookup.GetString(-1322484621));

    Stop();
    // Clamped into the current session: with 300 frames a saved 500 becomes 299 and -3 becomes 0.
    ForcePosition(Math.Min(GetPageCount() - 1, Math.Max(0, context.position)));
    // Both run while stopped, so SetActive restarts nothing; playback resumes only through the
    // switch below, and Stopped or Error snapshots stay stopped.
    SetActive(context.isActive);
    SetSuspended(context.isSuspended);

    switch (context.state) {
      case PlaybackState.Playing:
        Play();
        break;
      case PlaybackState.PlayingBackward:
        Pause();
        break;
    }
  }

  private void StartClock() {
    _clock = new PlaybackClock(this);
    // Applies the current speed or pause to the new audio output before the thread starts, and
    // handlers are attached before StartThread so no advance is missed.
    UpdateClockValue();
    _clock.AddAdvanced(OnClockAdvanced);
    _clock.AddFinished(OnClockFinished);
    _clock.StartThread();
  }

  private void OnClockAdvanced(object sender, EventArgs e) {
    var clock = (PlaybackClock)sender;
    // Runs on the clock thread, so frame loading and position-changed handlers run there too.
    UpdatePosition(clock.GetPosition());
  }

  private void OnClockFinished(object sender, EventArgs e) {
    // This handler runs on the clock thread and Stop joins that thread, so Stop is dispatched
    // through DelegateHelper.InvokeAsync instead of being called here.
    DelegateHelper.InvokeAsync(new Action(Stop));
  }

  private void UpdateClockValue() {
    lock (_stateLock) {
      if (_clock != null)
        _clock.SetClockValue(IsPaused() ? 0 : GetSpeed());
    }
  }

  public void LoadAt(int position) {
    // The action runs while the frame is held by the cache, so devices get it before it can be
    // evicted or the session moved.
    _pageCache.Fetch(position, reader => ApplyFrame(reader));
  }

  private void ApplyFrame(IFrameReader reader) {
    // A failed read stops playback and records the error; this goes through InvokeAsync because
    // ApplyFrame can run on the clock thread, which Stop joins. The state passes through Stopped
    // and ends as Error.
    if (!reader.IsValid()) {
      DelegateHelper.InvokeAsync(new Action(() => {
        Stop();
        SetError(reader.GetError());
        SetState(PlaybackState.Error);
      }));
      return;
    }

    // Devices receive the same reader concurrently, and the cache keeps it held until all of them
    // have returned.
    Parallel.ForEach(GetItems(), device => device.SetReader(reader));
  }

  private void OnDeviceStateChanged(object sender, EventArgs e) {
    var device = (ICameraDevice)sender;
    // Only the device that changed is refreshed, with the frame at the current position.
    _pageCache.Fetch(GetPosition(), reader => device.SetReader(reader));
  }

  private void OnLoadRequested(int position) {
    // Look-ahead positions outside the session are ignored.
    if (position >= 0 && position < GetPageCount())
      LoadAt(position);
  }

  /// <summary>
  /// Stores a copy of a frame to accelerate playback.
  /// </summary>
  private sealed class CachedFrame : IFrameReader {
    private bool _isValid;
    private int _length;
    private byte[] _buffer;
    private IOException _error;
    private readonly int[][] _testFrameIndices;
    private readonly int[][] _testFrameCache;
    private readonly TimeSpan?[][] _testFrameTimestamps;

    /// <summary>
    /// One inner array per container, sized by its item count from PageCache._counts, holding what
    /// Locate and GetTimestamp returned for each container and item at copy time.
    /// </summary>
    public CachedFrame(int[] testFrameCounts) {
      _testFrameIndices = testFrameCounts.Select(num => new int[num]).ToArray();
      _testFrameCache = testFrameCounts.Select(num => new int[num]).ToArray();
      _testFrameTimestamps = testFrameCounts.Select(num => new TimeSpan?[num]).ToArray();
      _buffer = new byte[0];
    }

    public void CopyFrom(IFrameReader reader) {
      _length = reader.GetLength();
      _isValid = reader.IsValid();
      _error = reader.GetError();
      // The buffer is reused after eviction and only grows, so GetBytes can return more bytes than
      // the last copy; GetLength keeps the reader's reported length.
      if (_buffer == null || _buffer.Length < reader.GetBytes().Length)
        _buffer = new byte[reader.GetBytes().Length];
      Buffer.BlockCopy(reader.GetBytes(), 0, _buffer, 0, reader.GetBytes().Length);
      AssignFrameIndices(reader);
    }

    void AssignFrameIndices(IFrameReader reader) {
      for (int testCameraIndex = 0; testCameraIndex < _testFrameIndices.Length; testCameraIndex++) {
        for (int testStreamIndex = 0; testStreamIndex < _testFrameIndices[testCameraIndex].Length; testStreamIndex++) {
          int testCacheIndex, testFrameIndex;
          // Stored so the copy answers Locate and GetTimestamp later without touching the session.
          reader.Locate(testCameraIndex, testStreamIndex, out testCacheIndex, out testFrameIndex);
          _testFrameIndices[testCameraIndex][testStreamIndex] = testFrameIndex;
          _testFrameCache[testCameraIndex][testStreamIndex] = testCacheIndex;
          _testFrameTimestamps[testCameraIndex][testStreamIndex] = reader.GetTimestamp(testCameraIndex, testStreamIndex);
        }
      }
    }

    public bool IsValid() {
      return _isValid;
    }

    public int GetLength() {
      return _length;
    }

    public byte[] GetBytes() {
      return _buffer;
    }

    public IOException GetError() {
      return _error;
    }

    public void Locate(int cameraIndex, int streamIndex, out int cacheIndex, out int frameIndex) {
      cacheIndex = _testFrameCache[cameraIndex][streamIndex];
      frameIndex = _testFrameIndices[cameraIndex][streamIndex];
    }

    public TimeSpan? GetTimestamp(int cameraIndex, int streamIndex) {
      return _testFrameTimestamps[cameraIndex][streamIndex];
    }
  }

  /// <summary>
  /// Advances the playback position on a background thread.
  /// </summary>
  private sealed class PlaybackClock {
    private static readonly TraceWriter ClassTrace = new TraceWriter(typeof(PlaybackClock));
    private readonly Thread _thread;
    private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
    private readonly int _pageCount;
    private readonly double _rate;
    /// <summary>
    /// 1 for Playing, -1 for PlayingBackward, fixed when the clock is built.
    /// </summary>
    private readonly int _direction;
    /// <summary>
    /// With _startOffset, anchors the schedule: scheduled frame step n is due at _startTime + n /
    /// _rate.
    /// </summary>
    private readonly DateTime _startTime;
    /// <summary>
    /// Written by the clock thread on each advance and read by other threads without locking.
    /// </summary>
    private DateTime _lastTime;
    private int _position;
    private readonly TimeSpan _startOffset;
    private readonly bool _isActive;
    private readonly PageCache _pageCache;
    private readonly IAudioStream _audio;
    private readonly ChunkWriter _writer;
    private EventHandler _advanced;
    private EventHandler _finished;

    /// <summary>
    /// Copies the owner's count, rate, position, state and active flag once; later changes on the
    /// owner do not reach this clock.
    /// </summary>
    public PlaybackClock(PlaybackController owner) {
      _pageCount = owner.GetPageCount();
      _rate = owner.GetRate();
      _startOffset = TimeSpanHelper.FromSecondsPrecise(owner.GetPosition() / _rate);
      _startTime = DateTime.Now;
      _position = owner.GetPosition();
      _lastTime = _startTime;
      _direction = GetDirection(owner.GetState());
      _isActive = owner.IsActive();
      _pageCache = owner._pageCache;
      CreateOutput(owner, out _audio, out _writer);
      _thread = new Thread(Run) { Name = StringLookup.GetString(-1322483874), IsBackground = true };
    }

    public TimeSpan GetEstimatedTime() {
      TimeSpan baseTime;
      DateTime baseStamp;
      // Active clocks extrapolate from the start, inactive ones from the last shown frame.
      // Example: started at frame 60 at 30 frames per second, 0.5 s later an active forward clock
      // estimates 2.5 s and a backward one 1.5 s.
      if (_isActive) {
        baseTime = _startOffset;
        baseStamp = _startTime;
      } else {
        baseTime = TimeSpanHelper.FromSecondsPrecise(_position / _rate);
        baseStamp = _lastTime;
      }
      return baseTime + new TimeSpan(Math.Sign(_direction) * (DateTime.Now - baseStamp).Ticks);
    }

    public int GetPosition() {
      return _position;
    }

    public double GetClockValue() {
      // Without audio output the value reads as 0 and SetClockValue does nothing.
      if (_audio == null)
        return 0;
      return _audio.GetVolume();
    }

    public void SetClockValue(double value) {
      if (_audio != null)
        _audio.SetVolume(value);
    }

    public void AddAdvanced(EventHandler value) {
      EventHandler eventHandler = _advanced;
      EventHandler eventHandlerTemp;
      do {
        eventHandlerTemp = eventHandler;
        EventHandler eventHandlerNew = (EventHandler)Delegate.Combine(eventHandlerTemp, value);
        eventHandler = Interlocked.CompareExchange(ref _advanced, eventHandlerNew, eventHandlerTemp);
      } while (eventHandler != eventHandlerTemp);
    }

    public void RemoveAdvanced(EventHandler value) {
      EventHandler eventHandler = _advanced;
      EventHandler eventHandlerTemp;
      do {
        eventHandlerTemp = eventHandler;
        EventHandler eventHandlerNew = (EventHandler)Delegate.Remove(eventHandlerTemp, value);
        eventHandler = Interlocked.CompareExchange(ref _advanced, eventHandlerNew, eventHandlerTemp);
      } while (eventHandler != eventHandlerTemp);
    }

    public void AddFinished(EventHandler value) {
      EventHandler eventHandler = _finished;
      EventHandler eventHandlerTemp;
      do {
        eventHandlerTemp = eventHandler;
        EventHandler eventHandlerNew = (EventHandler)Delegate.Combine(eventHandlerTemp, value);
        eventHandler = Interlocked.CompareExchange(ref _finished, eventHandlerNew, eventHandlerTemp);
      } while (eventHandler != eventHandlerTemp);
    }

    public void RemoveFinished(EventHandler value) {
      EventHandler eventHandler = _finished;
      EventHandler eventHandlerTemp;
      do {
        eventHandlerTemp = eventHandler;
        EventHandler eventHandlerNew = (EventHandler)Delegate.Remove(eventHandlerTemp, value);
        eventHandler = Interlocked.CompareExchange(ref _finished, eventHandlerNew, eventHandlerTemp);
      } while (eventHandler != eventHandlerTemp);
    }

    public void StartThread() {
      _thread.Start();
    }

    public void StopThread() {
      if (_thread.IsAlive) {
        _stopEvent.Set();
        // Join also waits out the cleanup in Run, including disposing the audio and stopping the
        // cache's preloader.
        _thread.Join();
        _stopEvent.Dispose();
      }
    }

    private void Run() {
      int step = 1;
      try {
        // Running off either end sets the stop event itself, so an external stop and the end of
        // the session leave the loop the same way.
        while (!_stopEvent.WaitOne(0)) {
          if (IsAtEnd()) {
            _stopEvent.Set();
          } else {
            var next = WaitNext(ref step);
            // Time and position are updated before the advanced event so handlers and
            // GetEstimatedTime see the new frame.
            _lastTime = DateTime.Now;
            _position = next;
            OnAdvanced(next);
            // step counts scheduled frames from the start; WaitNext may add skipped frames to it.
            step++;
          }
        }
      } finally {
        // Audio is disposed and the preloader stopped on every exit, including exceptions.
        if (_audio != null)
          _audio.Dispose();
        _pageCache.StopLoader();
      }

      // Raised after cleanup; when the controller's Stop ended the loop, its handler was already
      // removed.
      DelegateHelper.RaiseEvent(this, _finished);
    }

    private bool IsAtEnd() {
      return !IsInRange(_position + _direction);
    }

    private int WaitNext(ref int step) {
      int next = _position + _direction;
      // Step 1 is due one frame after the start; e.g. at 30 frames per second step 10 is due 0.333
      // s after _startTime.
      TimeSpan wait = _startTime + TimeSpanHelper.FromSecondsPrecise(step / _rate) - DateTime.Now;
      if (wait > TimeSpan.Zero) {
        // On schedule: ask the cache to preload from the next frame in the playing direction, then
        // sleep until it is due.
        _pageCache.RequestLoad(next, _direction);
        Thread.Sleep(wait);
      } else if (_isActive) {
        // Behind schedule and active: skip as many frames as the delay covers. At 30 frames per
        // second and 0.1 s late that is round(3.0) = 3 extra frames; clamping near the end shrinks
        // it (next 98 of 100 frames gives 99, so 1), and step grows by the same count to stay on
        // the start-time schedule.
        int skipped = (int)Math.Round(Math.Abs(wait.TotalSeconds) * _rate);
        int clamped = Clamp(next + skipped * _direction);
        skipped = Math.Abs(clamped - next);
        step = step + skipped;
        next = clamped;
        _pageCache.RequestLoad(next, _direction);
      }
      // When inactive and late, the next frame is returned at once, so every frame is shown even
      // as playback falls behind wall-clock time.
      return next;
    }

    private void OnAdvanced(int position) {
      DelegateHelper.RaiseEvent(this, _advanced);
      // The advanced event runs first, then the same frame's audio chunk is fetched and written.
      if (_writer != null)
        _pageCache.Fetch(position, _writer.Write);
    }

    private static int GetDirection(PlaybackState state) {
      if (state == PlaybackState.Playing)
        return 1;
      if (state == PlaybackState.PlayingBackward)
        return -1;
      return 0;
    }

    /// <summary>
    /// No audio unless recording and the state is Playing or PlayingBackward; if building the
    /// output throws, a warning is logged and neither audio nor writer is created.
    /// </summary>
    private static void CreateOutput(PlaybackController owner, out IAudioStream audio, out ChunkWriter writer) {
      audio = null;
      writer = null;
      if (owner.IsRecording()) {
        var header = owner._chunkLocator.GetHeader();
        try {
          switch (owner.GetState()) {
            case PlaybackState.Playing:
              audio = owner._filterFactory.CreateSmoother(header.GetTop(), header.GetRight(), header.GetLeft());
              break;
            case PlaybackState.PlayingBackward:
              audio = owner._filterFactory.CreateResampler(header.GetTop(), header.GetRight(), header.GetLeft());
              break;
            default:
              return;
          }
        } catch (Exception ex) {
          ClassTrace.Warning(ex, StringLookup.GetString(-1322484570));
          return;
        }
        writer = owner._chunkLocator.CreateWriter(audio);
      }
    }

    private bool IsInRange(int position) {
      if (0 > position)
        return false;
      return position < _pageCount;
    }

    private int Clamp(int position) {
      // Keeps a skip target between 0 and _pageCount - 1.
      return Math.Max(0, Math.Min(_pageCount - 1, position));
    }
  }

  /// <summary>
  /// Loads requested positions on a background thread.
  /// </summary>
  private sealed class PageLoadWorker : IDisposable {
    private Thread _thread;
    private ManualResetEventSlim _requestEvent;
    private ManualResetEventSlim _doneEvent;
    private Action<int> _load;
    /// <summary>
    /// -1 means no position; _completed is only changed under _lock.
    /// </summary>
    private int _requested;
    private int _completed;
    private bool _isDisposed;
    /// <summary>
    /// Set by Request and cleared only by ClearPending, so once a look-ahead is requested it stays
    /// true until the offset is cleared.
    /// </summary>
    private bool _hasPending;
    private object _lock = new object();

    public PageLoadWorker(Action<int> load) {
      _load = load;
      lock (_lock) {
        _requested = -1;
        _completed = -1;
      }
      _requestEvent = new ManualResetEventSlim();
      _doneEvent = new ManualResetEventSlim();
      _isDisposed = false;
      _thread = new Thread(Run);
      _thread.Start();
    }

    private void Run() {
      while (!_isDisposed) {
        // Sleeps until Complete, WaitFor or Dispose signals; Request resets the signal, so a
        // queued position waits until someone asks for it.
        _requestEvent.Wait();
        if (_isDisposed)
          return;

        // Reset during a load and set afterward, so WaitFor checks _completed only between loads.
        _doneEvent.Reset();
        lock (_lock) {
          // The load runs under _lock, so Request, Complete and WaitFor block until it returns.
          if (_requested != -1)
            _load(_requested);
          _completed = _requested;
        }
        _requestEvent.Reset();
        _doneEvent.Set();
      }

      _requestEvent.Dispose();
      _doneEvent.Dispose();
    }

    public void Request(int position) {
      lock (_lock) {
        _hasPending = true;
        _requested = position;
        // Resetting keeps the worker idle until Complete or WaitFor, even if an earlier signal was
        // still set.
        _requestEvent.Reset();
      }
    }

    public void Complete() {
      lock (_lock) {
        // Signals only when the latest request has not been loaded, so repeated calls do not
        // reload it.
        if (_completed != _requested)
          _requestEvent.Set();
      }
    }

    public bool WaitFor(int position) {
      Complete();
      // Up to 100 checks with a 10 ms sleep each, about one second plus load time; if the worker
      // already finished a different position, the done event stays set and all attempts run
      // before false is returned.
      for (int attempt = 0; attempt < 100; attempt++) {
        _doneEvent.Wait();
        lock (_lock) {
          if (_completed == position)
            return true;
          Thread.Sleep(10);
        }
      }
      return false;
    }

    public void ClearPending() {
      lock (_lock) {
        _hasPending = false;
      }
    }

    public bool HasPending() {
      return _hasPending;
    }

    public void Dispose() {
      lock (_lock) {
        _isDisposed = true;
        // Wakes a waiting Run so it sees _isDisposed and returns.
        _requestEvent.Set();
      }
    }
  }

  /// <summary>
  /// Caches frames and preloads them ahead of the playback position.
  /// </summary>
  private sealed class PageCache {
    private readonly IFrameSession _session;
    /// <summary>
    /// Item count of each container, passed to every new CachedFrame.
    /// </summary>
    private int[] _counts;
    /// <summary>
    /// Cached copies keyed by frame position, never more than _capacity of them.
    /// </summary>
    private readonly Dictionary<int, CachedFrame> _frames;
    private readonly ReaderWriterLockSlim _framesLock = new ReaderWriterLockSlim();
    private readonly int _capacity;
    private volatile Thread _loader;
    private readonly object _loaderLock = new object();
    private readonly AutoResetEvent _requestEvent = new AutoResetEvent(false);
    private readonly AutoResetEvent _stopEvent = new AutoResetEvent(false);
    /// <summary>
    /// Latest preload request; a newer call overwrites one the loader has not yet read.
    /// </summary>
    private volatile int _requestedPosition;
    private volatile int _step;

    public PageCache(IFrameSession session, int capacity) {
      _session = session;
      _counts = session.GetVideoFrame().GetContainers().Select(container => container.GetItems().Count()).ToArray();
      _frames = new Dictionary<int, CachedFrame>(capacity);
      _capacity = capacity;
    }

    public int GetCount() {
      return _session.GetFrameCount();
    }

    /// <summary>
    /// A cached copy is served while holding its monitor, so Preload cannot evict or reuse it
    /// during the action. Otherwise the session's monitor is held across the seek and the action,
    /// so the preloader cannot move the session's current reader meanwhile. Either monitor is taken
    /// before the read lock is released.
    /// </summary>
    public void Fetch(int position, Action<IFrameReader> action) {
      CachedFrame frame;
      _framesLock.EnterReadLock();
      try {
        if (!_frames.TryGetValue(position, out frame)) {
          Monitor.Enter(_session);
          if (_frames.TryGetValue(position, out frame))
            Monitor.Exit(_session);
          else
            frame = null;
        }

        if (frame != null)
          Monitor.Enter(frame);
      } finally {
        _framesLock.ExitReadLock();
      }

      if (frame != null) {
        try {
          action(frame);
        } finally {
          Monitor.Exit(frame);
        }
      } else {
        try {
          // The reader is used whatever this returns; ApplyFrame checks its IsValid.
          _session.IsFrameReady(position);
          action(_session.GetCurrentReader());
        } finally {
          Monitor.Exit(_session);
        }
      }
    }

    public void StopLoader() {
      lock (_loaderLock) {
        if (_loader != null) {
          _stopEvent.Set();
          _loader.Join();
          _loader = null;
        }
      }
    }

    public void RequestLoad(int position, int step) {
      lock (_loaderLock) {
        // Starts the loader thread on first use or after StopLoader; the auto-reset event lets
        // several quick requests wake the loader once, and it then reads the latest values.
        if (_loader == null) {
          _loader = new Thread(RunLoader) { Name = StringLookup.GetString(-1322483842), IsBackground = true };
          _loader.Start();
        }

        _requestedPosition = position;
        _step = step;
        _requestEvent.Set();
      }
    }

    private void RunLoader() {
      bool stop = false;
      do {
        WaitHandle[] handles = new AutoResetEvent[] { _requestEvent, _stopEvent };
        // Index 1 in the handle array is the stop event.
        stop = WaitHandle.WaitAny(handles) == 1;
        if (!stop && Monitor.TryEnter(_loaderLock)) {
          int start = _requestedPosition;
          int step = _step;
          Monitor.Exit(_loaderLock);

          int position = start;
          // Walks from the requested frame in the step direction until it leaves the session, no
          // frame can be evicted, or a stop is signaled. Example with capacity 90, an empty cache
          // and start 100 going forward: frames 100 to 189 are cached, then 190 finds nothing
          // outside 100 to 190 to evict and the walk ends.
          while (0 <= position && position < GetCount()) {
            if (!Preload(position, start))
              break;
            // WaitOne(0) consumes the auto-reset stop signal, so stop is set here to end the outer
            // loop as well.
            if (_stopEvent.WaitOne(0)) {
              stop = true;
              break;
            }
            position += step;
          }
        }
      } while (!stop);
    }

    private bool Preload(int position, int start) {
      // The upgradeable lock admits one preloader while Fetch readers continue during the slow
      // copy below; the write lock is held only briefly to remove or add entries.
      _framesLock.EnterUpgradeableReadLock();
      try {
        if (_frames.ContainsKey(position))
          return true;

        CachedFrame frame = null;
        if (_frames.Count == _capacity) {
          // Only frames outside the range walked so far are evictable, so a walk never evicts its
          // own earlier frames.
          int evicted = FindEvictable(Math.Min(position, start), Math.Max(position, start));
          if (evicted >= 0) {
            _framesLock.EnterWriteLock();
            try {
              frame = _frames[evicted];
              // Re-checked under the write lock: a Fetch may have entered the frame since
              // FindEvictable, and while the write lock is held no new reader can reach it.
              if (Monitor.TryEnter(frame)) {
                _frames.Remove(evicted);
                Monitor.Exit(frame);
              } else {
                frame = null;
              }
            } finally {
              _framesLock.ExitWriteLock();
            }
          }

          if (frame == null)
            return false;
        }

        // An evicted frame object is reused, keeping its grown buffer.
        if (frame == null)
          frame = new CachedFrame(_counts);

        // The same monitor Fetch takes with Monitor.Enter, so seeking here cannot interleave with
        // a direct read.
        lock (_session) {
          _session.IsFrameReady(position);
          frame.CopyFrom(_session.GetCurrentReader());
        }

        _framesLock.EnterWriteLock();
        try {
          _frames.Add(position, frame);
          return true;
        } finally {
          _framesLock.ExitWriteLock();
        }
      } finally {
        _framesLock.ExitUpgradeableReadLock();
      }
    }

    private int FindEvictable(int min, int max) {
      // Returns the first key in dictionary order outside [min, max] whose frame no Fetch holds,
      // or -1 if there is none.
      foreach (int key in _frames.Keys) {
        if (key >= min && key <= max)
          continue;

        var frame = _frames[key];
        if (!Monitor.TryEnter(frame))
          continue;
        Monitor.Exit(frame);
        return key;
      }
      return -1;
    }
  }

  /// <summary>
  /// Locates the audio track of a session.
  /// </summary>
  private sealed class ChunkLocator {
    private readonly int _containerIndex;
    private readonly int _itemIndex;
    private readonly SegmentRecord _record;

    private ChunkLocator(int containerIndex, int itemIndex, IKeyedItem item, IByteSource source) {
      _containerIndex = containerIndex;
      _itemIndex = itemIndex;
      _record = new SegmentRecord(item, source);
    }

    /// <summary>
    /// Uses the first container whose format is Audio and its first item, paired with the first
    /// member of the skeleton group at the same index, so the item index is always 0. Returns null
    /// when there is no audio container or it has no items.
    /// </summary>
    public static ChunkLocator Locate(IFrameSession session) {
      var match = session.GetVideoFrame().GetContainers()
        .Select((container, index) => new Pair3<IFrameContainer, int>(container, index))
        .FirstOrDefault(pair => pair.First().GetFormat() == TrackKind.Audio);
      if (match != null) {
        var item = match.First().GetItems().FirstOrDefault();
        if (item != null) {
          var source = session.GetSkeletonFrames().GetGroups().ElementAt(match.Second()).GetMembers().FirstOrDefault();
          return new ChunkLocator(match.Second(), 0, item, source);
        }
      }
      return null;
    }

    public IRectangle GetHeader() {
      return _record.GetBuilder();
    }

    public ChunkWriter CreateWriter(IAudioStream audio) {
      return new ChunkWriter(_containerIndex, _itemIndex, _record, audio);
    }
  }

  /// <summary>
  /// Writes the audio of played frames to the audio output.
  /// </summary>
  private sealed class ChunkWriter {
    private readonly int _containerIndex;
    private readonly int _itemIndex;
    private readonly SegmentRecord _record;
    private readonly byte[] _buffer;
    private readonly IAudioStream _audio;
    private bool _isFlushed;
    private TimeSpan? _startTimestamp;
    private double _startGain;
    private double _writtenSeconds;

    public ChunkWriter(int containerIndex, int itemIndex, SegmentRecord record, IAudioStream audio) {
      _containerIndex = containerIndex;
      _itemIndex = itemIndex;
      _record = record;
      // Sized from the record's GetBottom value; CopyChunk fills it with each frame's chunk.
      _buffer = new byte[record.GetBuilder().GetBottom()];
      _audio = audio;
    }

    public void Write(IFrameReader reader) {
      if (_audio == null)
        throw new InvalidOperationException(StringLookup.GetString(-1322484582));

      int cacheIndex, frameIndex;
      reader.Locate(_containerIndex, _itemIndex, out cacheIndex, out frameIndex);
      var timestamp = reader.GetTimestamp(_containerIndex, _itemIndex);
      int length = _record.CopyChunk(reader.GetBytes(), frameIndex, cacheIndex, _buffer);
      WriteChunk(length, timestamp);
      // The start reference is set after the first write, so the first chunk is never trimmed; the
      // output is flushed once, after that first write.
      InitStart(timestamp);
      FlushOnce();
    }

    private void WriteChunk(int length, TimeSpan? timestamp) {
      int skip = GetSkipBytes(timestamp);
      if (skip < length)
        _audio.Write(_buffer, skip, length - skip);
      else
        skip = length;
      // Grows only by the dropped bytes, in seconds; GetSkipBytes subtracts it so the same lag is
      // not dropped twice.
      _writtenSeconds += (double)skip / (double)_audio.GetByteRate();
    }

    private int GetSkipBytes(TimeSpan? timestamp) {
      // Without both timestamps nothing is dropped.
      if (timestamp.HasValue && _startTimestamp.HasValue) {
        double elapsed = (timestamp.Value - _startTimestamp.Value).TotalSeconds;
        double played = _audio.GetGain() - _startGain;
        // Timestamp time since the first chunk, minus the rise in GetGain since then and the
        // seconds already dropped. Past 0.3 s half the lag is dropped, rounded down to a multiple
        // of the header's GetRight times GetLeft: lag 0.5 s at 176400 bytes per second with a
        // product of 4 gives 44100 bytes.
        double lag = elapsed - played - _writtenSeconds;
        if (lag > 0.3) {
          int bytes = (int)(0.5 * lag * _audio.GetByteRate());
          return bytes - bytes % (_record.GetBuilder().GetRight() * _record.GetBuilder().GetLeft());
        }
      }
      return 0;
    }

    private void InitStart(TimeSpan? timestamp) {
      if (!_startTimestamp.HasValue) {
        _startTimestamp = timestamp;
        _startGain = _audio.GetGain();
      }
    }

    private void FlushOnce() {
      if (!_isFlushed) {
        _audio.Flush();
        _isFlushed = true;
      }
    }
  }

  /// <summary>
  /// State returned by SaveState and accepted by RestoreState.
  /// </summary>
  private sealed class PlayerSnapshot {
    public PlaybackState state;
    public int position;
    public bool isActive;
    public bool isSuspended;
  }
}
