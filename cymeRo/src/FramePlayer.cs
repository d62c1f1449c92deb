/*
 * Plays a recorded frame sequence forward or backward, pushing each frame's timed data to a set of
 * codec-built tracks and optionally feeding one sound channel to an audio stream. FramePlayer
 * holds the current frame index and play state. Play and Pause each build a PlaybackClock whose
 * thread steps the frame by +1 or -1 and raises an event that FramePlayer turns into
 * ChangeFrameIndex and a render. Every frame read goes through FrameCache, which hands a reader to
 * a callback, either from a bounded set of copied FrameBuffers filled by a prefetch thread or
 * straight from the source under its monitor. A SeekWorker thread can render a frame a fixed
 * offset away from the current one, and AudioSyncer decodes each frame's sound chunk and skips
 * samples when writing falls behind the timestamps.
 */
using cytaRia;
using cymeRo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Members run on the caller's thread, on the PlaybackClock thread (through OnClockFrameAdvanced)
/// and on the SeekWorker thread (through OnSeekRequest). For that reason the index, flags and state
/// are volatile, and frame changes take seekLock and then frameLock.
/// </summary>
internal sealed class FramePlayer : IDisposable
{
    private static readonly TraceWriter log = new TraceWriter(typeof(FramePlayer));
    private readonly FrameCache frameCache;
    private readonly IStreamFactory streamFactory;
    private readonly SoundSelector soundSelector;
    private readonly ReadOnlyCollection<IDeviceInfo2> tracks;
    private readonly double framesPerSecond;
    private volatile bool hideBackground;
    private volatile bool canDropFrames = true;
    private double soundVolume = 1.0;
    private bool muteSound;
    /// <summary>
    /// Starts at -1, which means no frame has been shown yet. The FrameIndex setter also resets it
    /// to -1 before each change.
    /// </summary>
    private volatile int frameIndex = -1;

    /// <summary>
    /// Builds the cache first, then the tracks, and finally sets FrameIndex. That last step renders
    /// frame 0 into the tracks, so it has to come after they exist.
    /// </summary>
    public FramePlayer(IFrameSource source, CodecFactory codecFactory, IStreamFactory soundStreamFactory = null, bool includeAll = false)
    {
        // Refusing an empty source lets Duration, GetCacheSize and the clamping in RestoreState
        // rely on FrameCount being at least one.
        if (source.FrameCount == 0)
        {
            throw new InvalidOperationException(EncryptedResourceLoader.GetString(382290008));
        }

        frameCache = new FrameCache(source, GetCacheSize(source));
        framesPerSecond = source.GetRecordingInfo().FramesPerSecond;
        tracks = CreateTracks(source, codecFactory, includeAll);

        if (soundStreamFactory != null)
        {
            soundSelector = SoundSelector.Find(source);
            if (soundSelector != null)
            {
                try
                {
                    // Opens a stream with the sound format and disposes it at once, only to test
                    // that the format can be opened. If the test throws, the warning is logged and
                    // the selector is dropped, so sound stays off.
                    soundStreamFactory.OpenStream(soundSelector.GetSoundFormat().GetMinHeight(), soundSelector.GetSoundFormat().GetMaxWidth(), soundSelector.GetSoundFormat().GetMinWidth()).Dispose();
                }
                catch (Exception ex)
                {
                    log.Warning(ex, EncryptedResourceLoader.GetString(382290841));
                    soundSelector = null;
                }
            }

            // The factory is kept only when a usable sound selector survived, so IsSoundAvailable
            // needs both, and both stay null when no factory was passed.
            streamFactory = soundSelector == null ? null : soundStreamFactory;
        }

        // The setter forces a render of frame 0 through the cache and raises FrameChanged.
        FrameIndex = 0;
    }

    /// <summary>
    /// Keeps about three seconds of frames, never more than the source holds. For example, 29.97
    /// fps gives ceil(89.91) = 90 buffers, while a 40-frame source is capped at 40.
    /// </summary>
    private static int GetCacheSize(IFrameSource source)
    {
        return Math.Min(source.FrameCount, (int)Math.Ceiling(3.0 * source.GetRecordingInfo().FramesPerSecond));
    }

    /// <summary>
    /// Frame entry i is paired by position with element i of the frame reader's list, and each
    /// supported sensor in that entry becomes one track. Every track gets
    /// OnDeviceConnectionChanged, so a track that reconnects is refilled with the current frame.
    /// </summary>
    private ReadOnlyCollection<IDeviceInfo2> CreateTracks(IFrameSource source, CodecFactory codecFactory, bool includeAll)
    {
        var createdTracks = source.GetRecordingInfo().GetFrameEntries().SelectMany((IFrameSourceInfo info, int index) =>
            CreateTrackGroup(codecFactory, index, info, source.GetFrameReader().GetFrameList().ElementAt(index), includeAll)).ToList();
        createdTracks.ForEach(delegate(IDeviceInfo2 track)
        {
            track.AddConnectionHandler(OnDeviceConnectionChanged);
        });
        return createdTracks.AsReadOnly();
    }

    /// <summary>
    /// The channel argument is the entry's position. Sensor j is paired with child j of clips, and
    /// sensors the codec factory does not support yield null and are filtered out. As a result,
    /// track count and order follow the supported sensors only.
    /// </summary>
    private static IEnumerable<IDeviceInfo2> CreateTrackGroup(CodecFactory codecFactory, int channel, IFrameSourceInfo info, IChildrenProvider clips, bool includeAll)
    {
        return info.GetFrameList().Select(delegate(ISensorCodeProvider sensor, int index)
        {
            if (!codecFactory.IsSupported(sensor.GetSensorCode()))
            {
                return null;
            }
            return codecFactory.Create(channel, index, sensor, clips.GetChildren().ElementAt(index), includeAll);
        }).Where(delegate(IDeviceInfo2 track)
        {
            return track != null;
        });
    }

    /// <summary>
    /// Stop runs first so the clock thread is joined and no more frame changes arrive. Disposing
    /// the seek worker then sets its flag and wakes it so its thread can leave its loop.
    /// </summary>
    public void Dispose()
    {
        Stop();
        seekWorker?.Dispose();
    }

    public ReadOnlyCollection<IDeviceInfo2> GetTracks()
    {
        return tracks;
    }

    public int FrameCount => frameCache.FrameCount;

    public double FramesPerSecond => framesPerSecond;

    /// <summary>
    /// The last frame starts at (FrameCount - 1) / FramesPerSecond. For example, 11 frames at 10
    /// fps give 1.0 s, and a single frame gives zero.
    /// </summary>
    public TimeSpan Duration => TimeSpanHelper.FromSecondsPrecise((FrameCount - 1) / FramesPerSecond);

    public bool IsSoundAvailable => streamFactory != null && soundSelector != null;

    /// <summary>
    /// The change is made inside the cache callback for the current frame. The tracks get the new
    /// flag and are re-rendered from the same reader while the cache still holds its monitor, so
    /// the frame cannot be replaced in between.
    /// </summary>
    public bool HideBackground
    {
        get
        {
            return hideBackground;
        }
        set
        {
            if (value != hideBackground)
            {
                frameCache.Get(FrameIndex, delegate(ITimedDataReader reader)
                {
                    foreach (DeviceSource track in GetTracks().OfType<DeviceSource>())
                    {
                        track.HideBackground = value;
                    }

                    hideBackground = value;
                    RenderFrame(reader);
                });
            }
        }
    }

    /// <summary>
    /// The clock copies the flag when it is built. Changing the flag while running therefore
    /// restarts playback in the same mode so the new value takes effect. Play or Pause is called
    /// again, and the clock starts from the current FrameIndex.
    /// </summary>
    public bool CanDropFrames
    {
        get
        {
            return canDropFrames;
        }
        set
        {
            if (value != canDropFrames)
            {
                canDropFrames = value;
                switch(GetState())
                {
                    case PlayState.Playing:
                        Play();
                        break;
                    case PlayState.Recording:
                        Pause();
                        break;
                    default:
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Stored as given with no range check. The value reaches a running clock only through
    /// UpdateSoundVolume, and StartClock applies it to each new clock.
    /// </summary>
    public double SoundVolume
    {
        get
        {
            return soundVolume;
        }
        set
        {
            soundVolume = value;
            UpdateSoundVolume();
        }
    }

    public bool MuteSound
    {
        get
        {
            return muteSound;
        }
        set
        {
            muteSound = value;
            UpdateSoundVolume();
        }
    }

    /// <summary>
    /// Resetting to -1 first makes ChangeFrameIndex treat even the current index as a change.
    /// Setting the same frame again therefore re-renders it and raises FrameChanged.
    /// </summary>
    public int FrameIndex
    {
        get
        {
            return frameIndex;
        }
        set
        {
            frameIndex = -1;
            ChangeFrameIndex(value);
        }
    }

    private readonly object frameLock = new object();

    /// <summary>
    /// Zero means no seek is active. A non-zero value makes each frame change ask the worker to
    /// render frameIndex + seekOffset. It is written under seekLock.
    /// </summary>
    protected int seekOffset;

    protected int lastSeekTarget = -1;

    private readonly object seekLock = new object();

    private SeekWorker seekWorker;

    /// <summary>
    /// Only stores the offset and creates the worker thread on first use. No frame is rendered
    /// until the next frame change or TryCompleteSeek.
    /// </summary>
    public void BeginSeek(int offset)
    {
        lock (seekLock)
        {
            seekOffset = offset;
        }
        lastSeekTarget = -1;
        if (seekWorker == null)
        {
            seekWorker = new SeekWorker(OnSeekRequest);
        }
    }

    /// <summary>
    /// Clearing the offset and cancelling the pending flag under seekLock makes later frame changes
    /// render directly. The current frame is then rendered once so the tracks match FrameIndex.
    /// </summary>
    public void EndSeek()
    {
        lock (seekLock)
        {
            seekOffset = 0;
            seekWorker?.Cancel();
        }
        RenderFrame(FrameIndex);
    }

    /// <summary>
    /// Wakes the worker only while a seek is active; Wake itself does nothing when the last
    /// requested frame was already completed.
    /// </summary>
    public void TryCompleteSeek()
    {
        lock (seekLock)
        {
            if (seekOffset == 0)
            {
                return;
            }
        }
        if (seekWorker != null)
        {
            seekWorker.Wake();
        }
    }

    /// <summary>
    /// Does nothing when the index is unchanged. It renders the frame on this thread unless a seek
    /// is active and the worker has a pending request that finishes this same frame within
    /// WaitForFrame's time limit. In that case the worker's render stands in for this one.
    /// </summary>
    private void ChangeFrameIndex(int index)
    {
        if (index != frameIndex)
        {
            lock (seekLock)
            {
                lock (frameLock)
                {
                    frameIndex = index;
                    // With no seek active, or no worker request pending, the frame is rendered
                    // directly. If the worker finished a different frame or timed out, the frame
                    // is also rendered here, so the tracks never stay on a stale frame.
                    if (seekOffset == 0)
                    {
                        RenderFrame(index);
                    }
                    else if (!seekWorker.IsSeekPending())
                    {
                        RenderFrame(index);
                    }
                    else if (!seekWorker.WaitForFrame(frameIndex))
                    {
                        RenderFrame(index);
                    }
                }
                // Schedules the next look-ahead. For example, with offset 5 at frame 20 the worker
                // is asked for frame 25, while frame 2 with offset -5 gives -3, which is skipped
                // as out of range.
                if (seekOffset != 0)
                {
                    int target = frameIndex + seekOffset;
                    if (target >= 0 && target < FrameCount)
                    {
                        seekWorker.Request(target);
                    }
                }
            }
            // Raised outside both locks so handlers can read FrameIndex or call back into the
            // player without holding them.
            OnFrameChanged(EventArgs.Empty);
        }
    }

    private EventHandler frameChanged;

    /// <summary>
    /// Adds the handler with a compare-and-swap loop. If another thread changed the delegate
    /// between the read and the swap, the loop retries on the new value. No lock is needed, and no
    /// concurrent add or remove is lost.
    /// </summary>
    public void AddFrameChanged(EventHandler handler)
    {
        EventHandler eventHandler = frameChanged;
        EventHandler eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler value = (EventHandler)Delegate.Combine(eventHandler2, handler);
            eventHandler = Interlocked.CompareExchange(ref frameChanged, value, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    /// <summary>
    /// Same compare-and-swap retry as AddFrameChanged, using Delegate.Remove. Removing a handler
    /// that was never added leaves the list unchanged.
    /// </summary>
    public void RemoveFrameChanged(EventHandler handler)
    {
        EventHandler eventHandler = frameChanged;
        EventHandler eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler value = (EventHandler)Delegate.Remove(eventHandler2, handler);
            eventHandler = Interlocked.CompareExchange(ref frameChanged, value, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    /// <summary>
    /// Reading the field into a local first means a handler removed on another thread cannot turn
    /// the delegate null between the check and the call.
    /// </summary>
    private void OnFrameChanged(EventArgs e)
    {
        var eventHandler = frameChanged;
        eventHandler?.Invoke(this, e);
    }

    private volatile PlayState state;

    /// <summary>
    /// When stopped, or when no clock exists, the position comes from the frame index alone.
    /// Otherwise the clock's time is clamped into the current frame's span and capped at Duration.
    /// </summary>
    public TimeSpan GetPosition()
    {
        TimeSpan timeSpan;
        lock (playLock)
        {
            if (GetState() == PlayState.Stopped || clock == null)
            {
                return TimeSpanHelper.FromSecondsPrecise(FrameIndex / FramesPerSecond);
            }
            timeSpan = clock.GetPosition();
        }
        var currentFrame = FrameIndex;
        // For example, at 10 fps on frame 4 with the clock at 0.57 s, the result is min(Duration,
        // 0.5, max(0.4, 0.57)) = 0.5. A clock at 0.31 s gives 0.4 instead.
        return TimeSpanHelper.FromSecondsPrecise(Math.Min(Math.Min(Duration.TotalSeconds, (currentFrame + 1) / FramesPerSecond), Math.Max(currentFrame / FramesPerSecond, timeSpan.TotalSeconds)));
    }

    /// <summary>
    /// Rounds down to the frame containing the time. For example, 1.25 s at 10 fps gives frame 12.
    /// The index is not clamped here.
    /// </summary>
    public void SetPosition(TimeSpan position)
    {
        FrameIndex = (int)Math.Floor(position.TotalSeconds * FramesPerSecond);
    }

    public PlayState GetState()
    {
        return state;
    }

    /// <summary>
    /// Stopped is raised only on a move from Playing or Recording to Stopped, and before the new
    /// state is stored. StateChanged follows for every real change, and an unchanged value raises
    /// nothing.
    /// </summary>
    private void SetState(PlayState value)
    {
        if (value != state)
        {
            if (state == PlayState.Recording || state == PlayState.Playing)
            {
                if (value == PlayState.Stopped)
                {
                    OnStopped(EventArgs.Empty);
                }
            }
            state = value;
            OnStateChanged(EventArgs.Empty);
        }
    }

    private EventHandler stateChanged;

    /// <summary>
    /// Same lock-free add as AddFrameChanged, for StateChanged.
    /// </summary>
    public void AddStateChanged(EventHandler handler)
    {
        EventHandler eventHandler = stateChanged;
        EventHandler eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler value = (EventHandler)Delegate.Combine(eventHandler2, handler);
            eventHandler = Interlocked.CompareExchange(ref stateChanged, value, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    /// <summary>
    /// Same lock-free remove as RemoveFrameChanged, for StateChanged.
    /// </summary>
    public void RemoveStateChanged(EventHandler handler)
    {
        EventHandler eventHandler = stateChanged;
        EventHandler eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler value = (EventHandler)Delegate.Remove(eventHandler2, handler);
            eventHandler = Interlocked.CompareExchange(ref stateChanged, value, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    private EventHandler stopped;

    /// <summary>
    /// Same lock-free add as AddFrameChanged, for the Stopped event.
    /// </summary>
    public void AddStopped(EventHandler handler)
    {
        EventHandler eventHandler = stopped;
        EventHandler eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler value = (EventHandler)Delegate.Combine(eventHandler2, handler);
            eventHandler = Interlocked.CompareExchange(ref stopped, value, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    /// <summary>
    /// Same lock-free remove as RemoveFrameChanged, for the Stopped event.
    /// </summary>
    public void RemoveStopped(EventHandler handler)
    {
        EventHandler eventHandler = stopped;
        EventHandler eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler value = (EventHandler)Delegate.Remove(eventHandler2, handler);
            eventHandler = Interlocked.CompareExchange(ref stopped, value, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    private void OnStateChanged(EventArgs e)
    {
        var eventHandler = stateChanged;
        eventHandler?.Invoke(this, e);
    }

    private void OnStopped(EventArgs e)
    {
        var eventHandler = stopped;
        eventHandler?.Invoke(this, e);
    }

    /// <summary>
    /// Set only when a frame's reader reports it is not ready. After that the state becomes Error.
    /// </summary>
    private IOException loadError;

    public IOException GetLoadError()
    {
        return loadError;
    }

    private void SetLoadError(IOException error)
    {
        loadError = error;
    }

    /// <summary>
    /// Stop runs first so any running clock is joined before a new one starts. Moving from Pause to
    /// Play therefore raises Stopped, then StateChanged to Stopped, then StateChanged to Playing.
    /// </summary>
    public void Play()
    {
        lock (playLock)
        {
            Stop();
            SetState(PlayState.Playing);
            StartClock();
        }
    }

    /// <summary>
    /// Sets the Recording state. The clock built from that state gets direction -1, so frames step
    /// backwards, and the audio stream comes from CreateStream instead of OpenStream.
    /// </summary>
    public void Pause()
    {
        lock (playLock)
        {
            Stop();
            SetState(PlayState.Recording);
            StartClock();
        }
    }

    /// <summary>
    /// Handlers are removed before the clock is stopped. As a result, the finished event raised at
    /// the end of the clock thread does not call back into Stop, and Join waits for any frame event
    /// already running.
    /// </summary>
    public void Stop()
    {
        lock (playLock)
        {
            SetState(PlayState.Stopped);
            if (clock != null)
            {
                clock.RemoveFinished(OnClockFinished);
                clock.RemoveFrameAdvanced(OnClockFrameAdvanced);
                clock.Stop();
                clock = null;
            }
        }
    }

    /// <summary>
    /// Returns an opaque PlayerSnapshot. Only RestoreState on a player of this type can use it.
    /// </summary>
    public object SaveState()
    {
        var snapshot = new PlayerSnapshot();
        snapshot.state = GetState();
        snapshot.frame = FrameIndex;
        snapshot.dropFrames = CanDropFrames;
        snapshot.hideBackground = HideBackground;
        return snapshot;
    }

    /// <summary>
    /// Any other object, null included, fails the pattern test and throws.
    /// </summary>
    public void RestoreState(object saved)
    {
        if (!(saved is PlayerSnapshot snapshot))
        {
            throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382290920));
        }
        // Stopping first makes the CanDropFrames setter below find the Stopped state, so it does
        // not restart playback before the saved state is applied.
        Stop();
        // Clamps into [0, FrameCount - 1]. For example, a saved frame 120 restored onto a
        // 100-frame source becomes 99.
        FrameIndex = Math.Min(FrameCount - 1, Math.Max(0, snapshot.frame));
        CanDropFrames = snapshot.dropFrames;
        HideBackground = snapshot.hideBackground;
        switch(snapshot.state)
        {
            case PlayState.Playing:
                Play();
                break;
            case PlayState.Recording:
                Pause();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Null while stopped. It is created, replaced and cleared only under playLock.
    /// </summary>
    private PlaybackClock clock;

    private readonly object playLock = new object();

    /// <summary>
    /// Must run after SetState, because the PlaybackClock constructor reads the player's state to
    /// pick its direction and stream. Volume is applied before Start so the first written samples
    /// already use it.
    /// </summary>
    private void StartClock()
    {
        clock = new PlaybackClock(this);
        UpdateSoundVolume();
        clock.AddFrameAdvanced(OnClockFrameAdvanced);
        clock.AddFinished(OnClockFinished);
        clock.Start();
    }

    /// <summary>
    /// Runs on the clock thread. The clock stores its new frame before raising this event, so
    /// GetFrame returns the frame just reached.
    /// </summary>
    private void OnClockFrameAdvanced(object sender, EventArgs e)
    {
        PlaybackClock playbackClock = (PlaybackClock)sender;
        ChangeFrameIndex(playbackClock.GetFrame());
    }

    /// <summary>
    /// Raised on the clock thread. Stop joins that thread, so Stop is handed to
    /// DelegateHelper.InvokeAsync instead of being called inline.
    /// </summary>
    private void OnClockFinished(object sender, EventArgs e)
    {
        DelegateHelper.InvokeAsync(Stop);
    }

    /// <summary>
    /// Muting sends 0.0 without touching SoundVolume, so unmuting restores the stored value.
    /// </summary>
    private void UpdateSoundVolume()
    {
        lock (playLock)
        {
            if (clock != null)
            {
                clock.SoundVolume = (MuteSound ? 0.0 : SoundVolume);
            }
        }
    }

    /// <summary>
    /// Public entry that renders any frame index through the cache without changing FrameIndex or
    /// raising FrameChanged.
    /// </summary>
    public void RenderFrame(int index)
    {
        frameCache.Get(index, RenderFrameData);
    }

    /// <summary>
    /// A reader that is not ready leads to a stop, a saved error and the Error state. The work is
    /// passed to DelegateHelper.InvokeAsync because this can run on the clock thread, which Stop
    /// joins.
    /// </summary>
    private void RenderFrame(ITimedDataReader reader)
    {
        if (!reader.IsReady())
        {
            DelegateHelper.InvokeAsync(delegate
            {
                Stop();
                SetLoadError(reader.GetError());
                SetState(PlayState.Error);
            });
            return;
        }
        // All tracks get the same reader at once. Parallel.ForEach returns only after every track
        // is done, so this still happens inside the cache callback while the reader is held.
        Parallel.ForEach(GetTracks(), delegate(IDeviceInfo2 track)
        {
            track.SetDataReader(reader);
        });
    }

    /// <summary>
    /// The sender must be one of this player's tracks. It alone is refilled from the current frame,
    /// and other tracks are left as they are.
    /// </summary>
    private void OnDeviceConnectionChanged(object sender, EventArgs e)
    {
        IDeviceInfo2 track = (IDeviceInfo2)sender;
        frameCache.Get(FrameIndex, track.SetDataReader);
    }

    /// <summary>
    /// Runs on the seek worker thread. Targets outside the source are ignored.
    /// </summary>
    private void OnSeekRequest(int index)
    {
        if (index >= 0 && index < FrameCount)
        {
            RenderFrame(index);
        }
    }

    private void RenderFrameData(ITimedDataReader reader)
    {
        RenderFrame(reader);
    }

    /// <summary>
    /// Locates the source's sound entry and keeps the decode buffer and positions needed to build
    /// an AudioSyncer for each playback run.
    /// </summary>
    private sealed class SoundSelector
    {
        private readonly int layerIndex;
        private readonly int channelIndex;
        private readonly ChunkBuffer buffer;

        private SoundSelector(int layer, int channel, ISensorCodeProvider sensor, IRawDataProvider data)
        {
            layerIndex = layer;
            channelIndex = channel;
            buffer = new ChunkBuffer(sensor, data);
        }

        /// <summary>
        /// Picks the first frame entry whose frame info is SensorType.Sound and uses its first
        /// sensor. The entry's position selects the matching frame list element, whose first child
        /// supplies the data, and channel index 0 is used. It returns null when there is no such
        /// entry or it has no sensor.
        /// </summary>
        public static SoundSelector Find(IFrameSource source)
        {
            Pair12<IFrameSourceInfo, int> pair = source.GetRecordingInfo().GetFrameEntries()
                .Select((IFrameSourceInfo info, int index) => new Pair12<IFrameSourceInfo, int>(info, index))
                .FirstOrDefault(delegate(Pair12<IFrameSourceInfo, int> candidate)
            {
                return candidate.GetFirst().GetFrameInfo() == SensorType.Sound;
            });
            if (pair != null)
            {
                ISensorCodeProvider sensor = pair.GetFirst().GetFrameList().FirstOrDefault();
                if (sensor != null)
                {
                    IRawDataProvider data = source.GetFrameReader().GetFrameList().ElementAt(pair.GetSecond()).GetChildren().FirstOrDefault();
                    return new SoundSelector(pair.GetSecond(), 0, sensor, data);
                }
            }
            return null;
        }

        public IResolutionInfo GetSoundFormat()
        {
            return buffer.GetBuffer();
        }

        /// <summary>
        /// Each clock gets a new syncer over the same ChunkBuffer and a new audio stream.
        /// </summary>
        public AudioSyncer CreateSyncer(IAudioSource audio)
        {
            return new AudioSyncer(layerIndex, channelIndex, buffer, audio);
        }
    }

    /// <summary>
    /// Runs one background thread that renders a requested frame when woken. ChangeFrameIndex can
    /// then wait for that render instead of repeating it. requestedFrame and completedFrame are
    /// shared under syncRoot.
    /// </summary>
    private sealed class SeekWorker : IDisposable
    {
        private Thread thread;
        private ManualResetEventSlim wakeEvent;
        private ManualResetEventSlim doneEvent;
        private Action<int> callback;
        private int requestedFrame;
        private int completedFrame;
        private bool disposed;
        private bool seekPending;

        /// <summary>
        /// Both frame fields start at -1, meaning nothing requested and nothing done. The thread
        /// starts at once and blocks on wakeEvent.
        /// </summary>
        public SeekWorker(Action<int> action)
        {
            callback = action;
            lock (syncRoot)
            {
                requestedFrame = -1;
                completedFrame = -1;
            }
            wakeEvent = new ManualResetEventSlim();
            doneEvent = new ManualResetEventSlim();
            disposed = false;
            thread = new Thread(ThreadProc);
            thread.Start();
        }

        private void ThreadProc()
        {
            Run();
        }

        private object syncRoot = new object();

        /// <summary>
        /// Each cycle waits for a wake, clears doneEvent, runs the callback for the requested frame
        /// under syncRoot, records it as completed, clears wakeEvent and signals doneEvent. The
        /// callback runs under syncRoot, so Request and Wake block until the render finishes.
        /// </summary>
        private void Run()
        {
            while (!disposed)
            {
                wakeEvent.Wait();
                if (disposed)
                {
                    return;
                }
                // Cleared before the work so WaitForFrame cannot mistake an earlier cycle's signal
                // for this one.
                doneEvent.Reset();
                lock (syncRoot)
                {
                    if (requestedFrame != -1)
                    {
                        callback(requestedFrame);
                    }
                    completedFrame = requestedFrame;
                }
                // Cleared so the next cycle waits for a fresh Wake instead of repeating the same
                // frame.
                wakeEvent.Reset();
                doneEvent.Set();
            }
            wakeEvent.Dispose();
            doneEvent.Dispose();
        }

        /// <summary>
        /// Records the target and marks a seek pending but does not wake the thread. Rendering
        /// waits for Wake from TryCompleteSeek, and a newer Request replaces an older one not yet
        /// run.
        /// </summary>
        public void Request(int frame)
        {
            lock (syncRoot)
            {
                SetSeekPending(true);
                requestedFrame = frame;
                wakeEvent.Reset();
            }
        }

        /// <summary>
        /// When the last requested frame is already completed there is nothing to do, so the thread
        /// is left asleep.
        /// </summary>
        public void Wake()
        {
            lock (syncRoot)
            {
                if (completedFrame != requestedFrame)
                {
                    wakeEvent.Set();
                }
            }
        }

        /// <summary>
        /// Polls up to 100 times. Each attempt either waits 10 ms for doneEvent or, once it is set
        /// without the wanted frame, sleeps 10 ms. The caller therefore gives up after roughly one
        /// second and renders the frame itself.
        /// </summary>
        public bool WaitForFrame(int frame)
        {
            for (var attempt = 0; attempt < 100; attempt++)
            {
                if (!doneEvent.Wait(10))
                {
                    continue;
                }
                lock (syncRoot)
                {
                    if (completedFrame == frame)
                    {
                        return true;
                    }
                }
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>
        /// Only clears the pending flag. A render already running still finishes, but
        /// ChangeFrameIndex stops waiting for it.
        /// </summary>
        public void Cancel()
        {
            lock (syncRoot)
            {
                SetSeekPending(false);
            }
        }

        public bool IsSeekPending()
        {
            return seekPending;
        }

        private void SetSeekPending(bool value)
        {
            seekPending = value;
        }

        /// <summary>
        /// Sets the flag and wakes the thread so Run sees it after its wait and returns.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                disposed = true;
                wakeEvent.Set();
            }
        }
    }

    /// <summary>
    /// A reusable copy of one frame's data: the raw bytes plus an offset, length and timestamp for
    /// each layer and channel. Its shape is fixed when it is built.
    /// </summary>
    private sealed class FrameBuffer : ITimedDataReader
    {
        private bool ready;
        private int sampleCount;
        private byte[] rawData;
        private IOException error;
        private readonly int[][] lengths;
        private readonly int[][] offsets;
        private readonly TimeSpan?[][] timestamps;

        /// <summary>
        /// For example, layer counts {2, 1} give two slots for layer 0 and one for layer 1 in each
        /// of the three tables. The raw data starts as an empty array.
        /// </summary>
        public FrameBuffer(int[] layerCounts)
        {
            lengths = layerCounts.Select(delegate(int count)
            {
                return new int[count];
            }).ToArray<int[]>();
            offsets = (layerCounts.Select(delegate(int count)
            {
                return new int[count];
            }).ToArray<int[]>());
            timestamps = layerCounts.Select(delegate(int count)
            {
                return new TimeSpan?[count];
            }).ToArray<TimeSpan?[]>();
            SetRawData(new byte[0]);
        }

        /// <summary>
        /// The byte array is replaced only when it is too small, so an evicted buffer reused for
        /// another frame keeps its larger array. GetRawData can then be longer than the copied
        /// data, and only the ranges say which bytes belong to this frame.
        /// </summary>
        public void CopyFrom(ITimedDataReader reader)
        {
            SetSampleCount(reader.GetSampleCount());
            SetReady(reader.IsReady());
            SetError(reader.GetError());
            if (GetRawData() == null || GetRawData().Length < reader.GetRawData().Length)
            {
                SetRawData(new byte[reader.GetRawData().Length]);
            }
            Buffer.BlockCopy(reader.GetRawData(), 0, GetRawData(), 0, reader.GetRawData().Length);
            CopyRanges(reader);
        }

        /// <summary>
        /// Loops over this buffer's own shape, so the reader must answer for every layer and
        /// channel given at construction.
        /// </summary>
        private void CopyRanges(ITimedDataReader reader)
        {
            for (var i = 0; i < lengths.Length; i++)
            {
                for (var j = 0; j < lengths[i].Length; j++)
                {
                    int offset;
                    int length;
                    reader.GetRange(i, j, out offset, out length);
                    lengths[i][j] = length;
                    offsets[i][j] = offset;
                    timestamps[i][j] = reader.GetTimestamp(i, j);
                }
            }
        }

        public bool IsReady()
        {
            return ready;
        }

        private void SetReady(bool value)
        {
            ready = value;
        }

        public int GetSampleCount()
        {
            return sampleCount;
        }

        private void SetSampleCount(int value)
        {
            sampleCount = value;
        }

        public byte[] GetRawData()
        {
            return rawData;
        }

        private void SetRawData(byte[] value)
        {
            rawData = value;
        }

        public IOException GetError()
        {
            return error;
        }

        private void SetError(IOException value)
        {
            error = value;
        }

        public void GetRange(int layer, int channel, out int offset, out int length)
        {
            offset = offsets[layer][channel];
            length = lengths[layer][channel];
        }

        public TimeSpan? GetTimestamp(int layer, int channel)
        {
            return timestamps[layer][channel];
        }
    }

    /// <summary>
    /// Feeds one sound channel to an audio stream, one frame chunk at a time. When the frame
    /// timestamps run ahead of what was written, adjusted for change in stream latency, it drops
    /// part of the chunk.
    /// </summary>
    private sealed class AudioSyncer
    {
        private readonly int layerIndex;

        private readonly int channelIndex;

        private readonly ChunkBuffer buffer;

        private readonly byte[] decoded;

        private readonly IAudioSource audio;

        private bool finished;

        private TimeSpan? startTime;

        private double startLatency;

        private double writtenSeconds;

        public AudioSyncer(int layer, int channel, ChunkBuffer chunkBuffer, IAudioSource audioSource)
        {
            layerIndex = layer;
            channelIndex = channel;
            buffer = chunkBuffer;
            // Sized once from the format's GetMaxHeight. Each Decode call writes into this same
            // array.
            decoded = new byte[chunkBuffer.GetBuffer().GetMaxHeight()];
            audio = audioSource;
        }

        /// <summary>
        /// Order matters. Write compares against the start values before InitStart sets them, so
        /// the first chunk is never skipped.
        /// </summary>
        public void Feed(ITimedDataReader reader)
        {
            if (audio == null)
            {
                throw new InvalidOperationException(EncryptedResourceLoader.GetString(382289969));
            }
            int offset;
            int length;
            reader.GetRange(layerIndex, channelIndex, out offset, out length);
            TimeSpan? timestamp = reader.GetTimestamp(layerIndex, channelIndex);
            int decodedCount = buffer.Decode(reader.GetRawData(), length, offset, decoded);
            Write(decodedCount, timestamp);
            InitStart(timestamp);
            FinishOnce();
        }

        /// <summary>
        /// Writes decoded bytes from the skip point up to count. When the skip reaches or exceeds
        /// count, nothing is written and the skip is capped at count. writtenSeconds then grows by
        /// the skip divided by audio.GetChannels().
        /// </summary>
        private void Write(int count, TimeSpan? timestamp)
        {
            int skipped = GetSkipBytes(timestamp);
            if (skipped < count)
            {
                audio.WriteSamples(decoded, skipped, count - skipped);
            }
            else
            {
                skipped = count;
            }
            writtenSeconds += skipped / (double)audio.GetChannels();
        }

        /// <summary>
        /// Returns 0 until a start time exists or when the frame has no timestamp. For example,
        /// with the frame 2.0 s after start, unchanged latency, writtenSeconds 1.5 and GetChannels
        /// 100, the lag is 0.5, above 0.3. Then skip = 0.5 * 0.5 * 100 = 25, and it is rounded down
        /// to a multiple of GetMaxWidth * GetMinWidth, so with 4 it becomes 24.
        /// </summary>
        private int GetSkipBytes(TimeSpan? timestamp)
        {
            if (timestamp != null && (startTime != null))
            {
                var timeSpan = timestamp.Value - startTime.Value;
                var totalSeconds = timeSpan.TotalSeconds;
                var latencyChange = audio.GetLatency() - startLatency;
                var lag = totalSeconds - latencyChange - writtenSeconds;
                if (lag > 0.3)
                {
                    var skip = (int)(0.5 * lag * audio.GetChannels());
                    return skip - skip % (buffer.GetBuffer().GetMaxWidth() * buffer.GetBuffer().GetMinWidth());
                }
            }
            return 0;
        }

        /// <summary>
        /// Only the first fed frame sets the start, and a null timestamp leaves it unset so a later
        /// frame can set it. The latency read here is the base for later latency changes.
        /// </summary>
        private void InitStart(TimeSpan? timestamp)
        {
            if (startTime == null)
            {
                startTime = timestamp;
                startLatency = audio.GetLatency();
            }
        }

        /// <summary>
        /// Calls Finish on the stream once, after the first chunk, and never again for this syncer.
        /// </summary>
        private void FinishOnce()
        {
            if (!finished)
            {
                audio.Finish();
                finished = true;
            }
        }
    }

    /// <summary>
    /// Holds up to capacity FrameBuffers keyed by frame index. A background thread fills them ahead
    /// of playback. Frames not in the cache are read straight from the source, and source access is
    /// serialised by locking on the source object itself.
    /// </summary>
    private sealed class FrameCache
    {
        private readonly ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim();

        private readonly IFrameSource source;

        /// <summary>
        /// Number of sensors in each frame entry. It fixes the shape of every FrameBuffer.
        /// </summary>
        private int[] layerCounts;

        private readonly Dictionary<int, FrameBuffer> buffers;

        private readonly int capacity;

        private volatile Thread prefetchThread;

        private readonly object prefetchLock = new object();

        private readonly AutoResetEvent prefetchEvent = new AutoResetEvent(false);

        private readonly AutoResetEvent stopEvent = new AutoResetEvent(false);

        /// <summary>
        /// Written under prefetchLock by RequestPrefetch and copied out by PrefetchLoop before each
        /// pass.
        /// </summary>
        private volatile int prefetchStart;

        private volatile int prefetchStep;

        public FrameCache(IFrameSource frameSource, int size)
        {
            source = frameSource;
            layerCounts = frameSource.GetRecordingInfo().GetFrameEntries().Select(delegate(IFrameSourceInfo info)
            {
                return info.GetFrameList().Count();
            })
                .ToArray();
            buffers = new Dictionary<int, FrameBuffer>(size);
            capacity = size;
        }

        public int FrameCount => source.FrameCount;

        /// <summary>
        /// The reader passed to the action is valid only during the call. A cached buffer stays
        /// locked by its monitor so eviction skips it, and the source path holds the source
        /// monitor. A cached buffer may later be reused for another frame, so the reader must not
        /// be kept after the action returns.
        /// </summary>
        public void Get(int frame, Action<ITimedDataReader> action)
        {
            FrameBuffer buffer;
            cacheLock.EnterReadLock();
            try
            {
                // On a miss the source monitor is taken and the dictionary checked again. If a
                // buffer appeared, the monitor is released and the buffer is used. Otherwise the
                // monitor is kept for the direct read below.
                if (!buffers.TryGetValue(frame, out buffer))
                {
                    Monitor.Enter(source);
                    if (buffers.TryGetValue(frame, out buffer))
                    {
                        Monitor.Exit(source);
                    }
                    else
                    {
                        buffer = null;
                    }
                }
                if (buffer != null)
                {
                    // The buffer is locked before the read lock is released, so TryCache cannot
                    // evict it between the lookup and the action.
                    Monitor.Enter(buffer);
                }
            }
            finally
            {
                cacheLock.ExitReadLock();
            }
            if (buffer != null)
            {
                try
                {
                    action(buffer);
                    return;
                }
                finally
                {
                    Monitor.Exit(buffer);
                }
            }
            // Source path. The source monitor taken above is still held, so no prefetch copy can
            // move the source to another frame while the action reads it.
            try
            {
                source.IsFrameAvailable(frame);
                action(source.GetFrameData());
            }
            finally
            {
                Monitor.Exit(source);
            }
        }

        /// <summary>
        /// Signals stop and joins the prefetch thread, then clears it so the next RequestPrefetch
        /// starts a new one. Each clock calls this when its run ends.
        /// </summary>
        public void Shutdown()
        {
            lock (prefetchLock)
            {
                if (prefetchThread != null)
                {
                    stopEvent.Set();
                    prefetchThread.Join();
                    prefetchThread = null;
                }
            }
        }

        /// <summary>
        /// Starts the background thread on first use, then replaces any earlier start and step and
        /// signals the thread. The event is set while the lock is held.
        /// </summary>
        public void RequestPrefetch(int start, int step)
        {
            lock (prefetchLock)
            {
                if (prefetchThread == null)
                {
                    prefetchThread = new Thread(PrefetchLoop)
                    {
                        Name = EncryptedResourceLoader.GetString(382290133),
                        IsBackground = true
                    };
                    prefetchThread.Start();
                }
                prefetchStart = start;
                prefetchStep = step;
                prefetchEvent.Set();
            }
        }

        /// <summary>
        /// Each wake runs one pass from prefetchStart in steps of prefetchStep. The pass ends at
        /// the source's edge, when TryCache reports a full cache with nothing evictable, or when
        /// stop is signalled.
        /// </summary>
        private void PrefetchLoop()
        {
            var stop = false;
            int frame;
            do
            {
                var waitHandle = new AutoResetEvent[]
                {
                    prefetchEvent, stopEvent
                };
                // Index 1 is stopEvent, so a stop wins over waiting for more requests.
                stop = (WaitHandle.WaitAny(waitHandle) == 1);
                // A busy lock means RequestPrefetch or Shutdown is running. RequestPrefetch sets
                // prefetchEvent again before it releases the lock and Shutdown sets stopEvent, so
                // skipping this wake loses nothing.
                if (!stop && Monitor.TryEnter(prefetchLock))
                {
                    var start = prefetchStart;
                    var step = prefetchStep;
                    Monitor.Exit(prefetchLock);
                    frame = start;
                    // With step 1 from frame 40 in a 45-frame source, this pass tries frames 40 to
                    // 44 and then stops at the edge.
                    while (0 <= frame && frame < FrameCount)
                    {
                        if (!TryCache(frame, start))
                        {
                            break;
                        }
                        if (stopEvent.WaitOne(0))
                        {
                            stop = true;
                            break;
                        }
                        frame += step;
                    }
                }
            }
            while (!stop);
        }

        /// <summary>
        /// The upgradeable read lock lets one prefetch check and insert while Get keeps reading.
        /// Frames already cached count as success. The copy from the source runs without the write
        /// lock, which is taken only briefly to remove or add.
        /// </summary>
        private bool TryCache(int frame, int start)
        {
            cacheLock.EnterUpgradeableReadLock();
            try
            {
                if (buffers.ContainsKey(frame))
                {
                    return true;
                }
                FrameBuffer buffer = null;
                // When the cache is full, a buffer must be evicted and reused. If none can be
                // taken, this returns false and the pass ends.
                if (buffers.Count == capacity)
                {
                    // Frames between the pass's start and the current frame are kept. For example,
                    // a backward pass from 100 now at 95 protects 95 to 100, so a cached 80 or 120
                    // can go if nothing holds its monitor.
                    var evictable = FindEvictable(Math.Min(frame, start), Math.Max(frame, start));
                    if (evictable >= 0)
                    {
                        cacheLock.EnterWriteLock();
                        try
                        {
                            buffer = buffers[evictable];
                            // Checked again under the write lock, because a Get may have locked
                            // the buffer after FindEvictable looked.
                            if (Monitor.TryEnter(buffer))
                            {
                                buffers.Remove(evictable);
                                Monitor.Exit(buffer);
                            }
                            else
                            {
                                buffer = null;
                            }
                        }
                        finally
                        {
                            cacheLock.ExitWriteLock();
                        }
                    }
                    if (buffer == null)
                    {
                        return false;
                    }
                }
                if (buffer == null)
                {
                    buffer = new FrameBuffer(layerCounts);
                }
                // Locking the source serialises this read with Get's direct reads, which hold the
                // same monitor.
                lock (source)
                {
                    source.IsFrameAvailable(frame);
                    buffer.CopyFrom(source.GetFrameData());
                }
                cacheLock.EnterWriteLock();
                try
                {
                    buffers.Add(frame, buffer);
                    return true;
                }
                finally
                {
                    cacheLock.ExitWriteLock();
                }
            }
            finally
            {
                cacheLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Returns the first cached key outside [first, last] whose buffer monitor is free, or -1.
        /// The order in which candidates are tried is the dictionary's key order.
        /// </summary>
        private int FindEvictable(int first, int last)
        {
            foreach (var key in buffers.Keys)
            {
                if (key >= first && key <= last)
                {
                    continue;
                }
                var buffer = buffers[key];
                if (!Monitor.TryEnter(buffer))
                {
                    continue;
                }
                Monitor.Exit(buffer);
                return key;
            }
            return -1;
        }
    }

    /// <summary>
    /// Owns the playback thread for one Play or Pause run. It copies the player's frame, rate,
    /// direction and drop setting when built, and it is not restarted after Stop.
    /// </summary>
    private sealed class PlaybackClock
    {
        private static readonly TraceWriter log = new TraceWriter(typeof(PlaybackClock));

        private readonly Thread thread;

        private readonly int frameCount;

        private readonly double framesPerSecond;

        private readonly int direction;

        private readonly DateTime startTime;

        private DateTime lastFrameTime;

        private int frame;

        private readonly TimeSpan startPosition;

        private readonly bool canDropFrames;

        private readonly FrameCache frameCache;

        private readonly IAudioSource audio;

        private readonly AudioSyncer syncer;

        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// The start time and frame are taken here, so the schedule counts from construction, not
        /// from Start.
        /// </summary>
        public PlaybackClock(FramePlayer player)
        {
            frameCount = player.FrameCount;
            framesPerSecond = player.FramesPerSecond;
            startPosition = TimeSpanHelper.FromSecondsPrecise(player.FrameIndex / framesPerSecond);
            startTime = DateTime.Now;
            frame = player.FrameIndex;
            lastFrameTime = startTime;
            direction = GetDirection(player.GetState());
            canDropFrames = player.CanDropFrames;
            frameCache = player.frameCache;
            CreateAudio(player, out audio, out syncer);
            thread = new Thread(Run)
            {
                Name = EncryptedResourceLoader.GetString(382290165),
                IsBackground = true
            };
        }

        /// <summary>
        /// With frame dropping, time runs from the start position since the clock was built.
        /// Without it, time runs from the last reached frame since it was reached. Direction -1
        /// subtracts the elapsed time.
        /// </summary>
        public TimeSpan GetPosition()
        {
            TimeSpan timeSpan;
            DateTime dateTime;
            if (canDropFrames)
            {
                timeSpan = startPosition;
                dateTime = startTime;
            }
            else
            {
                timeSpan = TimeSpanHelper.FromSecondsPrecise(frame / framesPerSecond);
                dateTime = lastFrameTime;
            }
            return timeSpan + new TimeSpan(Math.Sign(direction) * (DateTime.Now - dateTime).Ticks);
        }

        public int GetFrame()
        {
            return frame;
        }

        /// <summary>
        /// Forwards to the stream's GetPosition and SetPosition, and reads 0.0 when there is no
        /// stream.
        /// </summary>
        public double SoundVolume
        {
            get
            {
                if (audio == null)
                {
                    return 0.0;
                }
                return audio.GetPosition();
            }
            set
            {
                if (audio != null)
                {
                    audio.SetPosition(value);
                }
            }
        }

        public void AddFrameAdvanced(EventHandler handler)
        {
            EventHandler eventHandler = frameAdvanced;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler value = (EventHandler)Delegate.Combine(eventHandler2, handler);
                eventHandler = Interlocked.CompareExchange(ref frameAdvanced, value, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }

        public void RemoveFrameAdvanced(EventHandler handler)
        {
            EventHandler eventHandler = frameAdvanced;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler value = (EventHandler)Delegate.Remove(eventHandler2, handler);
                eventHandler = Interlocked.CompareExchange(ref frameAdvanced, value, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }

        public void AddFinished(EventHandler handler)
        {
            EventHandler eventHandler = finished;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler value = (EventHandler)Delegate.Combine(eventHandler2, handler);
                eventHandler = Interlocked.CompareExchange(ref finished, value, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }

        public void RemoveFinished(EventHandler handler)
        {
            EventHandler eventHandler = finished;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler value = (EventHandler)Delegate.Remove(eventHandler2, handler);
                eventHandler = Interlocked.CompareExchange(ref finished, value, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }

        public void Start()
        {
            thread.Start();
        }

        /// <summary>
        /// Only a live thread is signalled and joined. A thread that already ended after reaching
        /// the last frame needs neither.
        /// </summary>
        public void Stop()
        {
            if (thread.IsAlive)
            {
                stopEvent.Set();
                thread.Join();
                stopEvent.Dispose();
            }
        }

        /// <summary>
        /// Loops until stopEvent is set. Reaching the edge sets the event itself, so the loop
        /// leaves through the normal check. After the loop it disposes audio, shuts down prefetch
        /// and raises finished.
        /// </summary>
        private void Run()
        {
            var step = 1;
            try
            {
                while (!stopEvent.WaitOne(0))
                {
                    if (IsAtEnd())
                    {
                        stopEvent.Set();
                        continue;
                    }
                    int next = WaitNextFrame(ref step);
                    // The time and frame are stored before frameAdvanced is raised, so handlers
                    // and GetPosition see the new frame.
                    lastFrameTime = DateTime.Now;
                    frame = next;
                    AdvanceTo(next);
                    step++;
                }
            }
            finally
            {
                if (audio != null)
                {
                    audio.Dispose();
                }
                frameCache.Shutdown();
            }
            DelegateHelper.RaiseEvent(this, finished);
        }

        private bool IsAtEnd()
        {
            return !IsValidFrame(frame + direction);
        }

        /// <summary>
        /// Step n is due at startTime + n / framesPerSecond. For example, at 25 fps step 3 is due
        /// at 0.12 s, and when it is reached at 0.20 s with frame dropping, behind = round(0.08 *
        /// 25) = 2. The target jumps two frames further (clamped to the source), and step grows by
        /// 2, so after Run's increment step 6 is due at 0.24 s. Without dropping, the next frame is
        /// taken at once with no sleep.
        /// </summary>
        private int WaitNextFrame(ref int step)
        {
            var next = frame + direction;
            var timeSpan = startTime + TimeSpanHelper.FromSecondsPrecise(step / framesPerSecond) - DateTime.Now;
            if (timeSpan > TimeSpan.Zero)
            {
                frameCache.RequestPrefetch(next, direction);
                Thread.Sleep(timeSpan);
            }
            else if (canDropFrames)
            {
                var behind = (int)Math.Round(Math.Abs(timeSpan.TotalSeconds) * framesPerSecond);
                var target = ClampFrame(next + behind * direction);
                behind = Math.Abs(target - next);
                step += behind;
                next = target;
                frameCache.RequestPrefetch(next, direction);
            }
            return next;
        }

        /// <summary>
        /// Raises frameAdvanced first, so the picture is updated before the frame's sound is fed
        /// through the cache.
        /// </summary>
        private void AdvanceTo(int index)
        {
            DelegateHelper.RaiseEvent(this, frameAdvanced);
            if (syncer != null)
            {
                frameCache.Get(index, syncer.Feed);
            }
        }

        /// <summary>
        /// Playing steps forward and Recording steps backward. Any other state gives 0, which
        /// IsAtEnd and WaitNextFrame would treat as standing still.
        /// </summary>
        private static int GetDirection(PlayState state)
        {
            if (state == PlayState.Playing)
            {
                return 1;
            }
            if (state == PlayState.Recording)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Playing opens the stream with OpenStream and Recording uses CreateStream. Any other
        /// state, or a failed open, which is logged, leaves the clock without audio and without a
        /// syncer.
        /// </summary>
        private static void CreateAudio(FramePlayer player, out IAudioSource audioSource, out AudioSyncer audioSyncer)
        {
            audioSource = null;
            audioSyncer = null;
            if (player.IsSoundAvailable)
            {
                IResolutionInfo format = player.soundSelector.GetSoundFormat();
                try
                {
                    switch(player.GetState())
                    {
                        case PlayState.Playing:
                            audioSource = player.streamFactory.OpenStream(format.GetMinHeight(), format.GetMaxWidth(), format.GetMinWidth());
                            break;
                        case PlayState.Recording:
                            audioSource = player.streamFactory.CreateStream(format.GetMinHeight(), format.GetMaxWidth(), format.GetMinWidth());
                            break;
                        default:
                            return;
                    }
                }
                catch (Exception ex)
                {
                    log.Warning(ex, EncryptedResourceLoader.GetString(382289949));
                    return;
                }
                audioSyncer = player.soundSelector.CreateSyncer(audioSource);
            }
        }

        private bool IsValidFrame(int index)
        {
            return 0 <= index && index < frameCount;
        }

        private int ClampFrame(int index)
        {
            return Math.Max(0, Math.Min(frameCount - 1, index));
        }

        private EventHandler frameAdvanced;

        private EventHandler finished;
    }

    /// <summary>
    /// Captures the state, frame, drop setting and background flag for RestoreState. It is plain
    /// data with no validation.
    /// </summary>
    private sealed class PlayerSnapshot
    {
        public PlayState state;

        public int frame;

        public bool dropFrames;

        public bool hideBackground;
    }
}
