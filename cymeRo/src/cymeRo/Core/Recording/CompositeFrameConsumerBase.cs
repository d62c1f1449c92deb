/*
 * Passes captured frames from a producer thread to a background worker that hands each one to a
 * host for processing. A fixed pool of frame objects is created up front. Capture takes a frame
 * from the idle queue, lets the host fill it and moves it to the working queue, waking the worker.
 * The worker processes each frame under _syncRoot, updates the frame index and the smoothed rates,
 * then refreshes the frame and returns it to the pool. Start must come before Capture; Stop ends
 * recording, finishes and disposes the host, and returns leftover frames to the pool.
 */
using cytaRia;
using zalleLixMath;
using cymeRo.Base.VideoSource;
using zalleLixSkeletonModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using cymeRo.Recorder;

namespace cymeRo.Core.Recording
{
	internal abstract class CompositeFrameConsumerBase<TFrameData> : IRecordingSession, IErrorReporting
		where TFrameData : IRefreshable2
	{
		/// <summary>
		/// The host creates the pooled frames, fills them on capture and processes them on the
		/// worker. After each step it reports a frame index, which is cached here. Stop disposes
		/// it.
		/// </summary>
		protected interface IFrameConsumerHost : IDisposable
		{
			RecordingStatisticsContainer Statistics
			{
				get;
			}

			long ReadFrameIndex();
			TFrameData CreateFrame();
			void CaptureFrame(TFrameData frameData, IActorDataProvider actorDataProvider);
			void AttachChronometer(IChronometer chronometer);
			void Finish();
			int ProcessFrame(TFrameData frameData);
			void SetActorHeights(int index, IEnumerable<ActorHeightData> emptySkeletonsData);
			void SetActorTPose(int index, IEnumerable<ActorTPoseData> emptyTPosesData, int frameNr);
		}

		/// <summary>
		/// Frames cycle idle, then working, then idle again, so the two queues together hold the
		/// whole pool except for the one frame the worker holds while processing it.
		/// </summary>
		private readonly ConcurrentQueue<TFrameData> _currentIdleFrameDataQueue = new ConcurrentQueue<TFrameData>();
		private readonly ConcurrentQueue<TFrameData> _currentWorkingFrameDataQueue = new ConcurrentQueue<TFrameData>();
		/// <summary>
		/// Manual-reset event: the worker resets it itself at the top of each iteration.
		/// </summary>
		private readonly ManualResetEvent _newFrameAvailableSignal = new ManualResetEvent(false);
		private readonly ManualResetEvent _cancelSignal = new ManualResetEvent(false);
		private readonly object _syncRootRecording = new object();
		private readonly object _syncRoot = new object();
		private readonly object _syncRootStatisticsTimestamp = new object();
		private readonly object _syncRootStatistics = new object();
		private Thread _workingThread;
		private readonly double _targetFrameRate;
		private volatile bool _isRecording;
		private IChronometer _chronometer = Chronometers.Zero;
		protected readonly IFrameConsumerHost host;
		private readonly int _maxNumberOfBufferedFrames;
		private readonly object _syncRootActions = new object();
		/// <summary>
		/// Stays -1 until the first frame has been processed.
		/// </summary>
		private volatile int _lastQueueLength = -1;
		private long _currentStatisticsTimestamp;
		private readonly SmoothVelocityCalculator _velocityCalculatorStatisticsTimestamp;
		private readonly SmoothVelocityCalculator _velocityCalculatorQueueLength;
		/// <summary>
		/// Drop level from 0 to PROTECTION_SUSTAIN (5). It is changed only on every third Capture
		/// call, and _dropProtectionCtr counts those calls.
		/// </summary>
		private int _dropProtection;
		private int _dropProtectionCtr;
		private int _lastPendingFrames;

		public long GetFrameIndex()
		{
			lock (_syncRootStatisticsTimestamp)
			{
				return _currentStatisticsTimestamp;
			}
		}

		private void SetFrameIndex(long value)
		{
			lock (_syncRootStatisticsTimestamp)
			{
				_currentStatisticsTimestamp = value;
			}
		}

		/// <summary>
		/// Fraction of the pool waiting for the worker, e.g. 3 queued frames in a pool of 12 gives
		/// 0.25.
		/// </summary>
		public double GetReadyFrameRatio() => (_currentWorkingFrameDataQueue.Count) / (double)_maxNumberOfBufferedFrames;

		public long GetByteRate()
		{
			lock (_syncRootStatistics)
			{
				// Returns -1 until the calculator reports that it has warmed up; GetProcessingRate
				// follows the same rule.
				return _velocityCalculatorStatisticsTimestamp.IsWarmedUp ? (long)_velocityCalculatorStatisticsTimestamp.SmoothVelocity : -1L;
			}
		}

		public double GetProcessingRate()
		{
			lock (_syncRootStatistics)
			{
				return _velocityCalculatorQueueLength.IsWarmedUp ? _velocityCalculatorQueueLength.SmoothVelocity : -1d;
			}
		}

		public int GetLastProcessResult() => _lastQueueLength;

		public Action<Exception> GetErrorHandler()
		{
			lock (_syncRootActions)
			{
				return _onConsumingException;
			}
		}

		public void SetErrorHandler(Action<Exception> handler)
		{
			lock (_syncRootActions)
			{
				_onConsumingException = handler;
			}
		}

		private Action<Exception> _onConsumingException;
		private bool _consumingExceptionRaised;
		private event EventHandler _frameConsumed;
		private event EventHandler _consumingEnded;

		public void AddProcessedHandler(EventHandler handler)
		{
			_frameConsumed += handler;
		}

		public void RemoveProcessedHandler(EventHandler handler)
		{
			_frameConsumed -= handler;
		}

		/// <summary>
		/// Raised once the working loop ends: stopped after the last queued frame, or failed.
		/// </summary>
		public void AddEndedHandler(EventHandler handler)
		{
			_consumingEnded += handler;
		}

		/// <summary>
		/// ComputeBufferDepth decides the pool size from the requested depth and the video mode,
		/// and every pool frame is created here. Both calculators take arguments scaled by the
		/// storage frame rate; at 30 fps these are 300 and 90.
		/// </summary>
		protected CompositeFrameConsumerBase(CompoundVideoMode storageVideoMode, IFrameConsumerHost compositeFrameConsumer, int maxNumberOfBufferedFrames)
		{
			host = compositeFrameConsumer;
			_maxNumberOfBufferedFrames = RecorderUtilities.ComputeBufferDepth(maxNumberOfBufferedFrames, storageVideoMode);
			for (var i = 0; i < _maxNumberOfBufferedFrames; i++)
				_currentIdleFrameDataQueue.Enqueue(compositeFrameConsumer.CreateFrame());

			_velocityCalculatorStatisticsTimestamp = new SmoothVelocityCalculator(0.5, 10 * storageVideoMode.FramesPerSecond, 3 * storageVideoMode.FramesPerSecond);
			_velocityCalculatorQueueLength = new SmoothVelocityCalculator(0.5, 10 * storageVideoMode.FramesPerSecond,
				3 * storageVideoMode.FramesPerSecond);
			_targetFrameRate = storageVideoMode.FramesPerSecond;

			// Seeds the cached index from the host so GetFrameIndex has a value before any frame
			// is processed.
			SetFrameIndex(compositeFrameConsumer.ReadFrameIndex());
		}

		protected static readonly TraceWriter log = new TraceWriter(typeof(CompositeFrameConsumerBase<>));

		private void WorkingLoop()
		{
			log.Information(EncryptedResourceLoader.GetString(382324429));
			var workingEvents = new ManualResetEvent[] { _cancelSignal, _newFrameAvailableSignal };
			try
			{
				TFrameData frameData;
				while (true)
				{
					// Reset happens before the dequeue attempt. A Set from Capture that lands
					// after a failed dequeue therefore stays signalled and still wakes WaitAny.
					_newFrameAvailableSignal.Reset();
					if (!_currentWorkingFrameDataQueue.TryDequeue(out frameData))
					{
						// Once recording stops, the loop exits only after the working queue is
						// empty, so frames already queued are still processed.
						if (_isRecording)
						{
							WaitHandle.WaitAny(workingEvents);
							continue;
						}
						break;
					}

					try
					{
						long currentStatisticsTimestamp;
						// ReSharper disable once InconsistentlySynchronizedField
						lock (_syncRoot)
						{
							// _syncRoot keeps ProcessFrame from overlapping with Stop's Finish and
							// Dispose calls on the host.
							_lastQueueLength = host.ProcessFrame(frameData);
							currentStatisticsTimestamp = host.ReadFrameIndex();
						}

						SetFrameIndex(currentStatisticsTimestamp);

						// Time comes from the chronometer passed to Start.
						var t = _chronometer.Value.TotalSeconds;
						lock (_syncRootStatistics)
						{
							_velocityCalculatorStatisticsTimestamp.RegisterValue(currentStatisticsTimestamp, t);
							_velocityCalculatorQueueLength.RegisterValue(_lastQueueLength, t);
						}

						DelegateHelper.RaiseEventAsync(this, _frameConsumed);
					}
					finally
					{
						// The frame returns to the pool even when processing throws, so the pool
						// does not shrink. The exception then leaves the loop and ends the worker.
						frameData.Refresh();
						_currentIdleFrameDataQueue.Enqueue(frameData);
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure ends the worker for good; OnException reports it.
				OnException(ex);
			}
			finally
			{
				log.Information(EncryptedResourceLoader.GetString(382324432));
				// Raised on both a normal end and a failure.
				DelegateHelper.RaiseEventAsync(this, _consumingEnded);
			}
		}

		/// <summary>
		/// The flag is set under the lock, so the handler runs at most once for the whole lifetime
		/// of this instance, however many failures occur.
		/// </summary>
		private void OnException(Exception ex)
		{
			lock (_syncRootActions)
			{
				if (_consumingExceptionRaised)
					return;

				_consumingExceptionRaised = true;
			}

			var onException = GetErrorHandler();
			if (onException != null) DelegateHelper.InvokeAsync(onException, ex);
		}

		/// <summary>
		/// Backlog is the larger of the caller's count and the frames currently out of the pool.
		/// Skipping uses (counter × level) % 6 before the counter is incremented. Level 1 skips
		/// every sixth call, level 2 every third, level 3 every second. Level 4 skips two of three
		/// calls (residues 0,4,2), and level 5 skips five of six. Level 0 never skips.
		/// </summary>
		protected virtual bool ShouldSkipFrame(int queueLength)
		{
			const int PROTECTION_SUSTAIN = 5;
			const int PROCENTUAL_FACTOR = 6;
			const int CHECK_INTERVAL = 3;
			var currentQueueLength = Math.Max(queueLength, _maxNumberOfBufferedFrames - _currentIdleFrameDataQueue.Count);

			// True when the counter is 2, 5, 8 and so on. The level rises only while the backlog
			// is above 5 and still growing, and falls while it is 5 or less.
			if ((_dropProtectionCtr + 1) % CHECK_INTERVAL == 0)
			{
				if (currentQueueLength > PROTECTION_SUSTAIN
					&& _lastPendingFrames < currentQueueLength && _dropProtection < PROTECTION_SUSTAIN)
					_dropProtection++;
				else if (currentQueueLength <= PROTECTION_SUSTAIN && _dropProtection > 0)
					_dropProtection--;

				_lastPendingFrames = currentQueueLength;
			}

			var ctrld = _dropProtectionCtr++ * _dropProtection % PROCENTUAL_FACTOR;
			if (_dropProtection <= 0)
				return false;
			return (_dropProtection > PROCENTUAL_FACTOR / 2) ? ctrld != 0 : ctrld == 0;
		}

		/// <summary>
		/// Called on the producer thread. If every pooled frame is in use it throws
		/// EncodeBufferUnderrunException instead of waiting. The frame is queued before the signal
		/// is set, so the worker finds it when it wakes.
		/// </summary>
		public void Capture(IActorDataProvider actorDataProvider, int numberOfDroppedFrames)
		{
			if (ShouldSkipFrame(numberOfDroppedFrames))
				return;

			if (!_currentIdleFrameDataQueue.TryDequeue(out var frameData))
				throw new EncodeBufferUnderrunException();

			host.CaptureFrame(frameData, actorDataProvider);
			_currentWorkingFrameDataQueue.Enqueue(frameData);
			_newFrameAvailableSignal.Set();
		}

		/// <summary>
		/// Throws if already recording. It resets the drop state and both calculators; the
		/// processing-rate calculator is seeded with the target frame rate. The worker then runs on
		/// a new background thread.
		/// </summary>
		public void Start(IChronometer chronometer)
		{
			lock (_syncRootRecording)
			{
				if (_isRecording)
					throw new InvalidOperationException();

				_chronometer = chronometer;
				host.AttachChronometer(_chronometer);
				_cancelSignal.Reset();
				_isRecording = true;
				_dropProtectionCtr = 0;
				_dropProtection = 0;
				_lastPendingFrames = 0;

				lock (_syncRootStatistics)
				{
					_velocityCalculatorStatisticsTimestamp.Reset(0d);
					_velocityCalculatorQueueLength.Reset(_targetFrameRate);
				}

				_workingThread = new Thread(WorkingLoop) {IsBackground = true, Name = EncryptedResourceLoader.GetString(382324392)};
				_workingThread.Start();
			}
		}

		/// <summary>
		/// The flag is cleared and the cancel signal set before the lock is taken, so the worker
		/// wakes, drains the remaining frames and exits.
		/// </summary>
		public void Stop()
		{
			if (!_isRecording)
				return;

			_isRecording = false;
			_cancelSignal.Set();

			lock (_syncRootRecording)
			{
				RecorderUtilities.StopThread(ref _workingThread);

				lock (_syncRoot)
				{
					try
					{
						// The final index is read after Finish so that it includes everything
						// Finish wrote.
						host.Finish();
						SetFrameIndex(host.ReadFrameIndex());
					}
					finally
					{
						try
						{
							// Errors from Dispose are discarded, so Stop still returns the
							// leftover frames to the pool.
							host.Dispose();
						}
						catch { }
					}
				}

				// Frames left in the working queue go back to the idle pool so a later Start finds
				// the full pool available.
				RecorderUtilities.DrainInto(_currentWorkingFrameDataQueue, _currentIdleFrameDataQueue);
			}
		}

		public RecordingStatisticsContainer Statistics => host.Statistics;

		/// <summary>
		/// Forwarded to the host unchanged; SetActorTPose does the same.
		/// </summary>
		public void SetActorHeights(int index, IEnumerable<ActorHeightData> emptySkeletonsData)
		{
			host.SetActorHeights(index, emptySkeletonsData);
		}

		public void SetActorTPose(int index, IEnumerable<ActorTPoseData> emptyTPosesData, int frameNr)
		{
			host.SetActorTPose(index, emptyTPosesData, frameNr);
		}

		void IRecordingSession.Start() => Stop();

		void IRecordingSession.SetChronometer(IChronometer chronometer) => Start(chronometer);

		void IRecordingSession.ApplyTakes(IActorDataProvider actorDataProvider, int numberOfDroppedFrames) => Capture(actorDataProvider, numberOfDroppedFrames);

		int IRecordingSession.GetSessionId() => GetLastProcessResult();

		void IRecordingSession.SetActorTPoses(int index, IEnumerable<ActorTPoseData> emptyTPosesData, int frameNr) => SetActorTPose(index, emptyTPosesData, frameNr);

		void IRecordingSession.AddStatusHandler(EventHandler handler) => AddProcessedHandler(handler);

		void IRecordingSession.RemoveStatusHandler(EventHandler handler) => RemoveProcessedHandler(handler);

		double IErrorReporting.GetElapsedSeconds() => GetReadyFrameRatio();

		long IErrorReporting.GetBytesSent() => GetFrameIndex();

		long IErrorReporting.GetBytesReceived() => GetByteRate();
	}
}
