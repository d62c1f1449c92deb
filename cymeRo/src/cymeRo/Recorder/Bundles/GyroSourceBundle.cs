/*
 * Binds each gyro source to its own video panel screen, whose primary channel is a quaternion
 * device, and on a timer copies each source's current rotation into that device. The constructor
 * wraps the sources, numbers them, subscribes to their start/stop toggle event and starts tracking
 * on the connected ones in parallel. It also creates a timer that stays idle until TrackRate is
 * set above zero. Toggle events from any source are forwarded to handlers registered through the
 * lock-free add and remove methods. Dispose stops the timer and all tracking, then unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cymeRo.Base.GyroSource;
using zensaNix.VideoPanel;
namespace cymeRo.Recorder.Bundles
{
    internal sealed class GyroSourceBundle : IDisposable
    {
        #region Variables

        private readonly object _syncRoot = new object();
        private EventHandler<CancelEventArgs> _toggleStartStop;
        private bool _isDisposed;
        private BindingData[] _dataArray;
        private int _trackRate;
        private readonly Timer _trackTimer;

        #endregion

        public GyroSourceBundle(IEnumerable<IGyroSource> sourceList)
        {
            // create binding data
            _dataArray = (from x in sourceList
                          select new BindingData(x)).ToArray();
            // Numbering gives the screens names like "Model 1", "Model 2" in array order.
            UpdateDataArrayIndex();

            // fire off a bunch of start tracking tasks
            Array.ForEach(_dataArray, SourceToggleStartStop);
            BindingData[] startTasks = (from d in _dataArray
                                        where d.Source.Status == GyroSourceStatus.Connected
                                        select d).ToArray();
            // Only sources reporting Connected at this moment start tracking. Parallel.ForEach
            // returns only after every StartTracking call has returned.
            Parallel.ForEach(startTasks, d => d.Source.StartTracking());
            // create timer to process gyros
            _trackTimer = new Timer(OnTrackTimerCallback);
            // _trackRate is still 0 here, so the period is -1 (infinite) and the timer is created
            // disabled.
            UpdateTrackTimer();
        }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                // Shares the lock with the TrackRate setter, which checks _isDisposed under it and
                // throws, so the disposed timer is not re-armed.
                lock (_syncRoot)
                {
                    _trackTimer.Dispose();
                    Parallel.ForEach(_dataArray, a => a.Source.StopTracking());
                    Array.ForEach(_dataArray, StopSourceToggleStartStop);
                    _isDisposed = true;
                }
            }
        }

        /// <summary>
        /// Reads the current delegate, combines in the handler, and swaps it in with
        /// CompareExchange. If another thread changed the field in between, it retries with the new
        /// value.
        /// </summary>
        public void AddSourceToggleStartStop(EventHandler<CancelEventArgs> eventHandler)
        {
            EventHandler<CancelEventArgs> src = _toggleStartStop;
            EventHandler<CancelEventArgs> args;
            EventHandler<CancelEventArgs> value;
            do
            {
                args = src;
                value = (EventHandler<CancelEventArgs>)Delegate.Combine(args, eventHandler);
                src = Interlocked.CompareExchange(ref _toggleStartStop, value, args);
            }
            while (src != args);
        }

        /// <summary>
        /// Same retry loop with Delegate.Remove. Removing a handler that was never added leaves the
        /// list as it was.
        /// </summary>
        public void RemoveSourceToggleStartStop(EventHandler<CancelEventArgs> eventHandler)
        {
            EventHandler<CancelEventArgs> src = _toggleStartStop;
            EventHandler<CancelEventArgs> args;
            EventHandler<CancelEventArgs> value;
            do
            {
                args = src;
                value = (EventHandler<CancelEventArgs>)Delegate.Remove(args, eventHandler);
                src = Interlocked.CompareExchange(ref _toggleStartStop, value, args);
            }
            while (src != args);
        }

        /// <summary>
        /// Matches the source by reference. An unknown source leaves everything untouched and is
        /// not stopped.
        /// </summary>
        public void RemoveSource(IGyroSource source)
        {
            var sourcePredicate = new Predicate<BindingData>(d => d.Source == source);
            var list = _dataArray.ToList();
            if (list.RemoveAll(sourcePredicate) > 0)
            {
                _dataArray = list.ToArray();
                UpdateDataArrayIndex();
                source.StopTracking();
            }
        }

        public void ReorderScreens(IEnumerable<int> newScreens)
        {
            // Array.Sort sorts a copy of the keys and reorders _dataArray in place to match.
            // Example: keys {2,0,1} over bindings A,B,C give B,C,A.
            Array.Sort(newScreens.ToArray(), _dataArray);
            UpdateDataArrayIndex();
        }

        private void UpdateDataArrayIndex()
        {
            for (int i = 0; i < _dataArray.Length; i++)
                _dataArray[i].UpdateDataArrayIndex(i);
        }

        public IEnumerable<IGyroSource> EnumerateSources()
            => from d in _dataArray select d.Source;

        public IEnumerable<VideoPanelScreen> EnumerateScreens()
            => from d in _dataArray select d.Screen;

        public IGyroSource FindSource(VideoPanelScreen screen)
        {
            // Returns null when no binding owns the screen. SingleOrDefault throws if two bindings
            // share one.
            var data = _dataArray.Where(d => d.Screen == screen).SingleOrDefault();
            return data?.Source;
        }

        public int TrackRate
        {
            get
            {
                lock (_syncRoot)
                    return _trackRate;
            }
            set
            {
                lock (_syncRoot)
                {
                    if (_isDisposed) throw new ObjectDisposedException(typeof(GyroSourceBundle).Name);
                    _trackRate = value;
                    UpdateTrackTimer();
                }
            }
        }

        private void UpdateTrackTimer()
        {
            // The rate is in ticks per second and the period in milliseconds, rounded up. For
            // example, 30 gives 1000/30 = 33.3, so 34 ms. Zero or a negative rate gives -1, which
            // stops the timer.
            int period = (_trackRate > 0) ? (int)Math.Ceiling(1000 / (double)_trackRate) : -1;
            _trackTimer.Change(period, period);
        }

        #region Events

        /// <summary>
        /// foreach keeps the array reference read at the start. If RemoveSource replaces the array,
        /// that change shows only from the next tick.
        /// </summary>
        private void OnTrackTimerCallback(object state)
        {
            foreach (var data in _dataArray)
                data.ProcessRotation();
        }

        /// <summary>
        /// The original source stays the sender and the same CancelEventArgs is passed on, so a
        /// handler's Cancel is visible to the raising source.
        /// </summary>
        private void OnToggleStartStop(object sender, CancelEventArgs e)
            => _toggleStartStop?.Invoke(sender, e);

        private void SourceToggleStartStop(BindingData d)
            => d.Source.ToggleStartStop += OnToggleStartStop;

        private void StopSourceToggleStartStop(BindingData d)
            => d.Source.ToggleStartStop -= OnToggleStartStop;

        #endregion

        /// <summary>
        /// Pairs one source with a screen and quaternion device created just for it. _streamId is
        /// its position in the bundle's array.
        /// </summary>
        private sealed class BindingData
        {
            #region Variables

            private readonly IGyroSource _source;
            private readonly VideoPanelScreen _screen;
            private readonly QuaternionDevice _quatDevice;
            private int _streamId;

            #endregion

            public BindingData(IGyroSource source)
            {
                _source = source;
                CreateScreenAndQuatDevice(source, out _screen, out _quatDevice);
            }

            public IGyroSource Source => _source;

            public VideoPanelScreen Screen => _screen;

            public int DataArrayIndex => _streamId;

            public void UpdateDataArrayIndex(int newStreamId)
            {
                _streamId = newStreamId;
                // Names are one-based: index 0 gives "<ModelName> 1". A negative index would leave
                // the bare model name.
                _screen.Name = (_streamId < 0) ? _source.ModelName : $"{_source.ModelName} {_streamId + 1}";
            }

            private static void CreateScreenAndQuatDevice(IGyroSource sourcePtr, out VideoPanelScreen screen, out QuaternionDevice quatDevice)
            {
                var quat = new QuaternionDevice(QuaternionDevice.DefaultModel);
                quat.Name = "QuaternionDevice";
                quatDevice = quat;
                // The screen starts with the bare model name until the bundle numbers it.
                screen = new VideoPanelScreen
                {
                    Name = sourcePtr.ModelName,
                    PrimaryChannel = quatDevice,
                };
            }

            public void ProcessRotation()
            {
                // Converts the source's Euler angles in degrees into the device's quaternion on
                // each timer tick.
                _quatDevice.SetFromEulerDegrees(_source.CurrentRotation);
            }
        }
    }
}
