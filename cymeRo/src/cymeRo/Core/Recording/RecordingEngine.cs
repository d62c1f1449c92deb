/*
 * Records synchronized multi-camera video, with optional gyro, sound and skeleton data, into a
 * stream through a three-stage pipeline. Source event handlers fill a current frame under
 * syncRoot, hold each finished frame back one step as pending, and then queue it as completed. A
 * processing thread turns completed frames into spare frames, and a writing thread writes those
 * and recycles them. Frames circulate between two fixed pools, free and spare, and no frame is
 * created while recording. The constructor writes the writer configuration, StartRecording
 * subscribes to the sources and starts both threads, and StopRecording drains the queues, writes a
 * session summary and disposes the writer.
 */
using System.IO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using cytaRia;
using zalleLixMath;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.Base.SoundSource;
using cymeRo.Base.Statistics;
using cymeRo.Base.Tracking;
using cymeRo.Base.VideoSource;
using zalleLixSkeletonModels;

namespace cymeRo.Core.Recording
{
	internal sealed class RecordingEngine
	{
		/// <summary>
		/// Frames ready to be filled by the capture handlers; completed frames return here after
		/// the processing thread has consumed them.
		/// </summary>
		private readonly ConcurrentQueue<RecordingFrame> freeFrames = new ConcurrentQueue<RecordingFrame>();

		/// <summary>
		/// Frames that receive the processing thread's output; they return here after the writing
		/// thread has written them. Each of the two pools starts with 100 frames.
		/// </summary>
		private readonly ConcurrentQueue<RecordingFrame> spareFrames = new ConcurrentQueue<RecordingFrame>();

		/// <summary>
		/// Finished frames handed from the capture side to the processing thread, signalled through
		/// frameCompletedEvent.
		/// </summary>
		private readonly ConcurrentQueue<RecordingFrame> completedFrames = new ConcurrentQueue<RecordingFrame>();

		/// <summary>
		/// Processed frames waiting for the writing thread, signalled through frameProcessedEvent.
		/// </summary>
		private readonly ConcurrentQueue<RecordingFrame> processedFrames = new ConcurrentQueue<RecordingFrame>();

		private readonly CompoundVideoMode videoMode;

		private readonly double framesPerSecond;

		private readonly List<IVideoSource> videoSources;

		private readonly List<IGyroSource> gyroSources;

		/// <summary>
		/// Indexed like videoSources: entry i belongs to the i-th source, and the statistics and
		/// skeleton arrays use the same indexing.
		/// </summary>
		private readonly VideoChannel[] primaryChannels;

		/// <summary>
		/// Null unless the video mode has a secondary channel, like secondaryStatistics.
		/// </summary>
		private readonly VideoChannel[] secondaryChannels;

		private readonly GyroChannel[] gyroChannels;

		private readonly GyroDescriptor[] gyroDescriptors;

		/// <summary>
		/// Set only when every video source is an ISkeletonSource. Otherwise it and skeletonModels
		/// stay null, which turns off skeleton recording.
		/// </summary>
		private readonly SkeletonChannel[] skeletonChannels;

		private readonly SkeletonModel[] skeletonModels;

		private readonly ActorHeightsEstimate actorHeights = new ActorHeightsEstimate();

		private readonly ActorTPoseAndTakesDetector tposeDetector = new ActorTPoseAndTakesDetector();

		private readonly VideoSourceStatistics globalStatistics;

		private readonly VideoSourceStatistics[] primaryStatistics;

		private readonly VideoSourceStatistics[] secondaryStatistics;

		private readonly StatisticalValueAccumulator primarySyncDelta = new StatisticalValueAccumulator();

		private readonly StatisticalValueAccumulator secondarySyncDelta = new StatisticalValueAccumulator();

		private readonly ISoundSource soundSource;

		private readonly SoundDescriptor soundChannel;

		/// <summary>
		/// Read without locks by the capture handlers and both threads; StopRecording clears it
		/// first so that new data is dropped.
		/// </summary>
		private volatile bool isRecording;

		private readonly RecordingWriter writer;

		/// <summary>
		/// Frame being filled from source events; null when the free pool ran out or when no
		/// recording is running.
		/// </summary>
		private RecordingFrame currentFrame;

		/// <summary>
		/// The previously completed frame, held back one step so that CompleteCurrentFrame can
		/// still call amc on it with the next frame before queueing it.
		/// </summary>
		private RecordingFrame pendingFrame;

		/// <summary>
		/// Result of the last write; -1 until a frame has been written.
		/// </summary>
		private volatile int lastWrittenFrame = -1;

		/// <summary>
		/// Incremented for each completed frame. It starts at -1, so completedFrameCount + 1 is 0
		/// while the first frame is being filled.
		/// </summary>
		private volatile int completedFrameCount = -1;

		private GyroTracker gyroTracker;

		private readonly ManualResetEvent frameCompletedEvent = new ManualResetEvent(false);

		private readonly ManualResetEvent frameProcessedEvent = new ManualResetEvent(false);

		private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

		private Thread processingThread;

		private Thread writingThread;

		private readonly object syncRoot = new object();

		private readonly object writerLock = new object();

		private readonly SmoothVelocityCalculator velocityCalculator;

		private readonly object velocityLock = new object();

		private cytaRia.IChronometer chronometer = cytaRia.Chronometers.Zero;

		/// <summary>
		/// Last stream position reported by the writer, guarded by writerPositionLock so that
		/// readers on other threads see a complete 64-bit value.
		/// </summary>
		private long writerPosition;

		private readonly object writerPositionLock = new object();

		private EventHandler frameProcessed;

		/// <summary>
		/// Bounds for GetMaxSyncDelay: a quarter of a frame interval and one full frame interval.
		/// </summary>
		private readonly TimeSpan minSyncDelay;

		private readonly TimeSpan maxSyncDelay;

		private Action<Exception> errorHandler;

		/// <summary>
		/// Set after the first reported error so that later errors of the same recording are
		/// dropped; StartRecording clears it.
		/// </summary>
		private bool errorReported;

		private readonly object errorLock = new object();

		private DateTime startTime;

		private static readonly TraceWriter trace;

		/// <summary>
		/// Channels, statistics and presets are matched to sources by position, so presets, when
		/// given, need at least one entry per source. The constructor ends by writing the writer
		/// configuration and storing the resulting stream position.
		/// </summary>
		public RecordingEngine(Stream output, CompoundVideoMode mode, double fps, IEnumerable<IVideoSource> sources, IEnumerable<IGyroSource> gyros, ISoundSource sound, IEnumerable<ChannelPreset> presets, CompressionOptions primaryOptions, CompressionOptions secondaryOptions = null, EncodingProfile profile = EncodingProfile.Default, string comment = null)
		{
			StatisticsFactory statisticsFactory = new StatisticsFactory();
			statisticsFactory.VideoMode = mode;
			statisticsFactory.ChannelPresets = presets;
			statisticsFactory.PrimaryOptions = primaryOptions;
			statisticsFactory.SecondaryOptions = secondaryOptions;
			ChannelBuilder builder = new ChannelBuilder();
			builder.Statistics = statisticsFactory;
			// Sources that are still starting are accepted here; StartRecording later requires
			// every source to be fully started.
			if (!sources.All(source => source.Status == VideoSourceStatus.Starting || source.Status == VideoSourceStatus.Started))
			{
				throw new InvalidOperationException(ErrorMessages.dox());
			}
			videoMode = statisticsFactory.VideoMode;
			framesPerSecond = fps;
			// Frame interval in 100 ns ticks. At 30 fps this is 333333.3, which gives minSyncDelay
			// 83333 ticks (8.3 ms) and maxSyncDelay 333333 ticks (33.3 ms).
			double frameTicks = 1e7 / fps;
			minSyncDelay = new TimeSpan((long)Math.Round(0.25 * frameTicks));
			maxSyncDelay = new TimeSpan((long)Math.Round(frameTicks));
			videoSources = sources.ToList();
			gyroSources = gyros.ToList();
			soundSource = sound;
			builder.Factory = new ChannelFactory();
			globalStatistics = new VideoSourceStatistics(0.1, 300, 10, (double)statisticsFactory.VideoMode.FramesPerSecond, 0.1, 0.35);
			primaryChannels = sources.Select<IVideoSource, VideoChannel>(builder.CreatePrimaryChannel).ToArray();
			primaryStatistics = sources.Select<IVideoSource, VideoSourceStatistics>(statisticsFactory.CreatePrimaryStatistics).ToArray();
			if (statisticsFactory.VideoMode.HasSecondaryChannel)
			{
				secondaryChannels = sources.Select<IVideoSource, VideoChannel>(builder.CreateSecondaryChannel).ToArray();
				secondaryStatistics = sources.Select<IVideoSource, VideoSourceStatistics>(statisticsFactory.CreateSecondaryStatistics).ToArray();
			}
			gyroDescriptors = gyros.Select(gyro => new GyroDescriptor(gyro.RawGyroDataPackageSize, gyro.ExpectedRawGyroDataPackagesPerSecond)).ToArray();
			gyroChannels = gyros.Zip<IGyroSource, GyroDescriptor, GyroChannel>(gyroDescriptors, builder.CreateGyroChannel).ToArray();
			// True only when every source is an ISkeletonSource, which includes the case of no
			// sources at all.
			if (!sources.Any(source => !(source is ISkeletonSource)))
			{
				skeletonChannels = sources.Select<IVideoSource, SkeletonChannel>(builder.CreateSkeletonChannel).ToArray();
				skeletonModels = sources.Select(source => new SkeletonModel((source as ISkeletonSource).Model)).ToArray();
			}
			if (sound != null)
			{
				soundChannel = builder.Factory.axm(sound);
			}
			// Both pools get their 100 frames here and no frames are created later. If processing
			// falls behind by the whole free pool, CompleteCurrentFrame finds it empty and reports
			// NoFrameAvailableException.
			for (int i = 0; i < 100; i++)
			{
				freeFrames.Enqueue(new RecordingFrame(statisticsFactory.VideoMode, gyroChannels, soundChannel, skeletonChannels));
				spareFrames.Enqueue(new RecordingFrame(statisticsFactory.VideoMode, gyroChannels, soundChannel, skeletonChannels));
			}
			velocityCalculator = new SmoothVelocityCalculator(0.5, 10 * statisticsFactory.VideoMode.FramesPerSecond, 3 * statisticsFactory.VideoMode.FramesPerSecond);
			writer = new RecordingWriter(output);
			// The configuration is written before any frame, and the position after it is the
			// starting value of GetWriterPosition.
			writer.cxz(CreateWriterConfig(profile, comment));
			SetWriterPosition(writer.cyh());
		}

		public TimeSpan Elapsed
		{
			get
			{
				return chronometer.Value;
			}
		}

		public DateTime GetStartTime()
		{
			return startTime;
		}

		private void SetStartTime(DateTime value)
		{
			startTime = value;
		}

		public long GetWriterPosition()
		{
			lock (writerPositionLock)
			{
				return writerPosition;
			}
		}

		private void SetWriterPosition(long value)
		{
			lock (writerPositionLock)
			{
				writerPosition = value;
			}
		}

		public int GetQueuedFrameCount()
		{
			// Reports the longer of the two backlogs, not their sum.
			return Math.Max(completedFrames.Count, processedFrames.Count);
		}

		public long GetSmoothVelocity()
		{
			lock (velocityLock)
			{
				// -1 signals that too few positions have been registered yet for a smoothed value.
				if (!velocityCalculator.IsWarmedUp)
				{
					return -1L;
				}
				return (long)velocityCalculator.SmoothVelocity;
			}
		}

		public VideoRecordStatistics GetStatistics()
		{
			// Statistics can only be read while not recording; each StartRecording resets them.
			if (isRecording)
			{
				throw new InvalidOperationException(StringTable.cki(-705132845));
			}
			lock (syncRoot)
			{
				List<cymeRo.Base.VideoSource.IVideoSource> list = videoSources;
				return new VideoRecordStatistics
				{
					GlobalStatistics = globalStatistics,
					ModelNames = (from source in list
					select source.ModelName).ToArray(),
					PrimaryStatistics = primaryStatistics,
					PrimarySyncDelta = primarySyncDelta.CurrentValue,
					SecondaryStatistics = (videoMode.HasSecondaryChannel ? secondaryStatistics : null),
					SecondarySyncDelta = (videoMode.HasSecondaryChannel ? secondarySyncDelta.CurrentValue : default(double?))
				};
			}
		}

		/// <summary>
		/// Lock-free add. If another thread replaces the delegate between the read and
		/// CompareExchange, the exchange returns that newer value, and the loop combines again with
		/// it.
		/// </summary>
		public void AddFrameProcessed(EventHandler value)
		{
			EventHandler handler;
			EventHandler handler2 = frameProcessed;

			do
			{
				handler = handler2;

				EventHandler combined = (EventHandler)Delegate.Combine(handler, value);

				handler2 = Interlocked.CompareExchange(ref frameProcessed, combined, handler);
			}
			while (handler2 != handler);
		}

		/// <summary>
		/// Uses the same compare-and-retry scheme as AddFrameProcessed, with Delegate.Remove.
		/// </summary>
		public void RemoveFrameProcessed(EventHandler value)
		{
			EventHandler handler;
			EventHandler handler2 = frameProcessed;

			do
			{
				handler = handler2;

				EventHandler remaining = (EventHandler)Delegate.Remove(handler, value);

				handler2 = Interlocked.CompareExchange(ref frameProcessed, remaining, handler);
			}
			while (handler2 != handler);
		}

		public int GetLastWrittenFrame()
		{
			return lastWrittenFrame;
		}

		/// <summary>
		/// Channel groups are added in a fixed order: primary, secondary, gyro, sound, skeleton.
		/// CreateSessionSummary adds summary groups under the same conditions and in the same
		/// order, so a change here must be matched there.
		/// </summary>
		private WriterConfig CreateWriterConfig(EncodingProfile profile, string comment)
		{
			WriterConfig writerConfig = new WriterConfig();
			writerConfig.fwc(profile);
			writerConfig.FramesPerSecond = framesPerSecond;
			writerConfig.fvx.Add(CreateChannelGroup(primaryChannels));
			if (!string.IsNullOrEmpty(comment))
			{
				writerConfig.fwd(comment);
			}
			if (videoMode.HasSecondaryChannel)
			{
				writerConfig.fvx.Add(CreateChannelGroup(secondaryChannels));
			}
			if (CollectionHelpers.cth(gyroSources))
			{
				writerConfig.fvx.Add(CreateChannelGroup(gyroChannels));
			}
			if (soundSource != null)
			{
				writerConfig.fvx.Add(CreateChannelGroup(new SoundDescriptor[]
				{
					soundChannel
				}));
			}
			if (skeletonChannels != null)
			{
				writerConfig.fvx.Add(CreateChannelGroup(skeletonChannels));
			}
			return writerConfig;
		}

		/// <summary>
		/// Group-level data comes from the first channel, so the sequence must not be empty,
		/// because First throws on an empty one. Each channel then adds its own entry in sequence
		/// order.
		/// </summary>
		private ChannelGroup CreateChannelGroup(IEnumerable<IChannel> channels)
		{
			ChannelGroup channelGroup = new ChannelGroup();
			channelGroup.cyn(channels.First().__n9a0891e2c4a848ffefd8d4dc());
			ChannelGroup channelGroup2 = channelGroup;

			foreach (IChannel item in channels)
			{
				channelGroup2.cyk.Add(item.__n76b883040ce8190088524f81());
			}

			return channelGroup2;
		}

		public bool IsRecording
		{
			get
			{
				return isRecording;
			}
		}

		/// <summary>
		/// Every source must now be fully started. Order inside the lock matters: the stop event is
		/// reset and the first current frame taken before isRecording is set. isRecording is set
		/// before the threads start, because both loops exit once their queue is empty and
		/// isRecording is false. Handlers subscribed earlier return early until then.
		/// </summary>
		public void StartRecording(cytaRia.IChronometer clock)
		{
			if (!videoSources.All(delegate(IVideoSource source)
			{
				return source.Status == VideoSourceStatus.Started;
			}))
			{
				throw new InvalidOperationException(ErrorMessages.dox());
			}
			lock (syncRoot)
			{
				if (isRecording)
				{
					throw new InvalidOperationException();
				}
				lock (errorLock)
				{
					errorReported = false;
				}
				SetStartTime(DateTime.Now);
				chronometer = (clock ?? cytaRia.Chronometers.FromNow(false));
				// No tracker is created when there are no gyro sources, and every gyro call is
				// skipped in that case.
				gyroTracker = ((gyroSources.Count == 0) ? null : new GyroTracker(gyroSources, gyroDescriptors, videoSources.Count));
				videoSources.ForEach(delegate(IVideoSource source)
				{
					source.PrimaryFrameReady += this.OnPrimaryFrameReady;
					source.SecondaryFrameReady += this.OnSecondaryFrameReady;
					source.StatusChanged += this.OnSourceStatusChanged;
					ISkeletonSource skeletonSource = source as ISkeletonSource;
					if (skeletonSource != null)
					{
						skeletonSource.SkeletonDataReady += this.OnSkeletonDataReady;
					}
				});
				if (soundSource != null)
				{
					soundSource.SoundDataReady += OnSoundDataReady;
				}
				globalStatistics.Reset((double)videoMode.FramesPerSecond);
				Array.ForEach(primaryStatistics, delegate(VideoSourceStatistics statistics)
				{
					statistics.Reset((double)this.videoMode.FramesPerSecond);
				});
				primarySyncDelta.Reset();
				if (secondaryStatistics != null)
				{
					Array.ForEach(secondaryStatistics, delegate(VideoSourceStatistics statistics)
					{
						statistics.Reset((double)this.videoMode.FramesPerSecond);
					});
					secondarySyncDelta.Reset();
				}
				// Takes the first frame to fill from the free pool. It stays null if the pool is
				// empty, and the handlers then store no frame data.
				lock (writerLock)
				{
					pendingFrame = null;
					freeFrames.TryDequeue(out currentFrame);
				}
				stopEvent.Reset();
				isRecording = true;
				writingThread = new Thread(delegate()
				{
					trace.Information(StringTable.cki(-705132527));

					ManualResetEvent[] waitHandles = new ManualResetEvent[]
					{
						stopEvent,
						frameProcessedEvent
					};

					try
					{
						while (true)
						{
							try
							{
								// The event is reset before the dequeue. A frame queued after a
								// failed dequeue sets the event again after this reset, so WaitAny
								// cannot miss it.
								frameProcessedEvent.Reset();

								RecordingFrame item;
								if (!processedFrames.TryDequeue(out item))
								{
									// The loop ends only when the queue is empty and recording has
									// stopped, so frames already queued at the stop are still
									// written.
									if (!isRecording)
									{
										break;
									}

									WaitHandle.WaitAny(waitHandles);
									continue;
								}

								try
								{
									long position;
									// The write and the position read share writerLock with
									// StopRecording, which finishes the stream only after this
									// thread has been joined.
									lock (writerLock)
									{
										lastWrittenFrame = item.ami(writer);

										position = writer.cyh();
									}
									SetWriterPosition(position);

									lock (velocityLock)
									{
										// Velocity is measured as stream position against elapsed
										// chronometer seconds.
										velocityCalculator.RegisterValue(position, chronometer.Value.TotalSeconds);
									}
									DelegateHelper.RaiseEventAsync(this, frameProcessed);
								}
								finally
								{
									// The frame is reset and returned to the spare pool even when
									// writing failed.
									item.amh();

									spareFrames.Enqueue(item);
								}
							}
							catch (Exception exception)
							{
								// Any failure ends the writing thread; StopRecording moves
								// processed frames still in the queue back to the spare pool.
								ReportError(exception);
								break;
							}
						}
					}
					finally
					{
						trace.Information(StringTable.cki(-705132308));
					}
				});

				// Background threads do not keep the process alive; StopRecording joins them.
				writingThread.IsBackground = true;
				writingThread.Name = StringTable.cki(-705132922);

				// The writing thread starts before the processing thread that feeds it.
				writingThread.Start();

				processingThread = new Thread(ProcessingLoop);
				processingThread.IsBackground = true;
				processingThread.Name = StringTable.cki(-705132701);

				processingThread.Start();
			}
		}

		/// <summary>
		/// isRecording is cleared and the stop event set before taking the lock, so capture
		/// handlers stop adding data and both threads wake up to drain their queues. Processing is
		/// joined first, then writing. Frames still queued after both joins go back to their pools
		/// through MoveAll without being written.
		/// </summary>
		public void StopRecording()
		{
			if (!isRecording)
			{
				return;
			}
			isRecording = false;
			stopEvent.Set();
			lock (syncRoot)
			{
				JoinThread(ref processingThread);
				JoinThread(ref writingThread);
				lock (writerLock)
				{
					// The summary is written and the position updated before disposal. An
					// exception from Dispose is swallowed so that it cannot replace one thrown
					// while writing the summary.
					try
					{
						writer.cya(CreateSessionSummary());
						SetWriterPosition(writer.cyh());
					}
					finally
					{
						try
						{
							writer.Dispose();
						}
						catch
						{
						}
					}
				}
				// The held-back pending frame and the partly filled current frame go back to the
				// free pool without being written.
				if (pendingFrame != null)
				{
					freeFrames.Enqueue(pendingFrame);
					pendingFrame = null;
				}
				if (currentFrame != null)
				{
					freeFrames.Enqueue(currentFrame);
					currentFrame = null;
				}
				// Each queue drains into the pool its frames came from, which keeps free and spare
				// frames apart for the next recording.
				MoveAll(processedFrames, spareFrames);
				MoveAll(completedFrames, freeFrames);
				if (gyroTracker != null)
				{
					gyroTracker.dma();
					gyroTracker = null;
				}
				videoSources.ForEach(delegate(IVideoSource source)
				{
					source.PrimaryFrameReady -= this.OnPrimaryFrameReady;
					source.SecondaryFrameReady -= this.OnSecondaryFrameReady;
					source.StatusChanged -= this.OnSourceStatusChanged;
					ISkeletonSource skeletonSource = source as ISkeletonSource;
					if (skeletonSource != null)
					{
						skeletonSource.SkeletonDataReady -= this.OnSkeletonDataReady;
					}
				});
				if (soundSource != null)
				{
					soundSource.SoundDataReady -= OnSoundDataReady;
				}
				chronometer = cytaRia.Chronometers.Stop(chronometer);
			}
		}

		/// <summary>
		/// Joining an unstarted thread would throw, so only started threads are joined; the
		/// reference is cleared either way.
		/// </summary>
		private static void JoinThread(ref Thread thread)
		{
			if (thread == null)
			{
				return;
			}
			if (thread.ThreadState != ThreadState.Unstarted)
			{
				thread.Join();
			}
			thread = null;
		}

		private static void MoveAll(ConcurrentQueue<RecordingFrame> source, ConcurrentQueue<RecordingFrame> target)
		{
			RecordingFrame recordingFrame;
			while (source.TryDequeue(out recordingFrame))
			{
				target.Enqueue(recordingFrame);
			}
		}

		private SessionSummary CreateSessionSummary()
		{
			SessionSummary sessionSummary = new SessionSummary();
			sessionSummary.fwf.Add(CreateSummaryGroup(primaryChannels, primaryStatistics, primarySyncDelta));
			if (videoMode.HasSecondaryChannel)
			{
				sessionSummary.fwf.Add(CreateSummaryGroup(secondaryChannels, secondaryStatistics, secondarySyncDelta));
			}
			if (CollectionHelpers.cth(gyroSources))
			{
				sessionSummary.fwf.Add(CreateSummaryGroup(gyroChannels));
			}
			if (soundSource != null)
			{
				sessionSummary.fwf.Add(CreateSummaryGroup(new SoundDescriptor[]
				{
					soundChannel
				}));
			}
			if (skeletonChannels != null)
			{
				sessionSummary.fwf.Add(CreateSummaryGroup(skeletonChannels));
			}
			return sessionSummary;
		}

		/// <summary>
		/// Every video group carries the same global frame timing from globalStatistics plus its
		/// own sync delta. Per-channel values come from statistics[i], which must be aligned with
		/// channels[i].
		/// </summary>
		private SummaryGroup CreateSummaryGroup(VideoChannel[] channels, VideoSourceStatistics[] statistics, StatisticalValueAccumulator syncDelta)
		{
			SummaryGroup summaryGroup = new SummaryGroup();
			FrameStatisticsSnapshot snapshot = new FrameStatisticsSnapshot();
			snapshot.FrameGapsPerSecond = globalStatistics.FrameGapsPerSecond;
			snapshot.FramesPerSecond = globalStatistics.FramesPerSecond;
			snapshot.een(syncDelta.CurrentValue);
			snapshot.LongestFrameGap = globalStatistics.LongestFrameGap;
			snapshot.TotalFrameGaps = globalStatistics.TotalFrameGaps;
			summaryGroup.gmo(snapshot.eeo());

			for (int i = 0; i < channels.Length; i++)
			{
				VideoChannel videoChannel = channels[i];
				VideoSourceStatistics videoSourceStatistics = statistics[i];

				videoChannel.__n7d696b7c87dddf63a93232b4().BadFramesPerSecond = videoSourceStatistics.BadFramesPerSecond;
				videoChannel.__n7d696b7c87dddf63a93232b4().FrameGapsPerSecond = videoSourceStatistics.FrameGapsPerSecond;
				videoChannel.__n7d696b7c87dddf63a93232b4().FramesPerSecond = videoSourceStatistics.FramesPerSecond;
				videoChannel.__n7d696b7c87dddf63a93232b4().LongestBadFramesSegment = videoSourceStatistics.LongestBadFramesSegment;
				videoChannel.__n7d696b7c87dddf63a93232b4().cdu(videoSourceStatistics.LongestFrameGap);
				videoChannel.__n7d696b7c87dddf63a93232b4().TotalBadFrames = videoSourceStatistics.TotalBadFrames;
				videoChannel.__n7d696b7c87dddf63a93232b4().TotalFrameGaps = videoSourceStatistics.TotalFrameGaps;

				summaryGroup.gmm.Add(videoChannel.__n3eb6ec09a57f38045f7a6794());
			}

			return summaryGroup;
		}

		/// <summary>
		/// A null channel still adds an empty ChannelSummary, so entry positions stay aligned with
		/// the configured group.
		/// </summary>
		private SummaryGroup CreateSummaryGroup(IEnumerable<IChannel> channels)
		{
			SummaryGroup summaryGroup = new SummaryGroup();
			foreach (IChannel current in channels)
			{
				if (current != null)
				{
					summaryGroup.gmm.Add(current.__n3eb6ec09a57f38045f7a6794());
				}
				else
				{
					summaryGroup.gmm.Add(new ChannelSummary());
				}
			}
			return summaryGroup;
		}

		/// <summary>
		/// Unlike the generic overload, this one skips null skeleton channels. Heights and take
		/// data are looked up by source index and attached to the channel before its summary is
		/// taken.
		/// </summary>
		private SummaryGroup CreateSummaryGroup(SkeletonChannel[] channels)
		{
			SummaryGroup summaryGroup = new SummaryGroup();
			for (int i = 0; i < channels.Length; i++)
			{
				if (channels[i] != null)
				{
					SkeletonTrackingData trackingData = new SkeletonTrackingData();
					trackingData.ekx(actorHeights.GetHeights(i));
					trackingData.eky(tposeDetector.GetTakesData(i));
					channels[i].fzc(trackingData);
					summaryGroup.gmm.Add(channels[i].__n3eb6ec09a57f38045f7a6794());
				}
			}
			return summaryGroup;
		}

		private void OnPrimaryFrameReady(object sender, FrameReadyArgs args)
		{
			HandleFrame(true, sender, args.DataOrNull, args.DataLength, args.FrameNumber);
		}

		/// <summary>
		/// Without a secondary channel, secondaryStatistics is null, so these events must be
		/// dropped before HandleFrame indexes into it.
		/// </summary>
		private void OnSecondaryFrameReady(object sender, FrameReadyArgs args)
		{
			if (videoMode.HasSecondaryChannel)
			{
				HandleFrame(false, sender, args.DataOrNull, args.DataLength, args.FrameNumber);
			}
		}

		/// <summary>
		/// Shared path for primary and secondary video. The timestamp is read before waiting for
		/// syncRoot, so lock contention does not delay it. Null, empty or zero-length data counts
		/// as a bad frame and is not stored. Good data is added to the current frame, which is
		/// completed once IsVideoReady holds.
		/// </summary>
		private void HandleFrame(bool primary, object sender, byte[] data, int dataLength, long? frameNumber)
		{
			if (!isRecording)
			{
				return;
			}
			IVideoSource videoSource = sender as IVideoSource;
			if (videoSource == null)
			{
				return;
			}
			TimeSpan value = chronometer.Value;
			// Statistics use whole milliseconds, so 1234.56 ms becomes 1235.
			long num = (long)Math.Round(value.TotalMilliseconds);
			lock (syncRoot)
			{
				// Sources that were not passed to the constructor are ignored.
				int index = videoSources.IndexOf(videoSource);
				if (index < 0)
				{
					return;
				}
				VideoSourceStatistics videoSourceStatistics = primary ? primaryStatistics[index] : secondaryStatistics[index];
				if (data == null || data.Length == 0 || dataLength == 0)
				{
					videoSourceStatistics.RegisterBadFrame();
				}
				else
				{
					videoSourceStatistics.RegisterGoodFrame(num, frameNumber);
					if (currentFrame != null)
					{
						if (primary)
						{
							// In secondary mode, a primary frame arriving while amg() holds first
							// completes the current frame, so the new data normally goes into the
							// next frame. If the free pool was empty, currentFrame is now null and
							// the data is dropped.
							if (videoMode.HasSecondaryChannel && currentFrame.amg())
							{
								CompleteCurrentFrame();
								if (currentFrame == null)
								{
									return;
								}
							}
							if (gyroTracker != null)
							{
								// Gyro tracking is driven by primary frame arrivals, per source
								// index and arrival time.
								gyroTracker.dmb(index, value);
							}
						}
						currentFrame.ama(primary, index, data, dataLength, value);
						if (currentFrame.IsVideoReady)
						{
							CompleteCurrentFrame();
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs under syncRoot. While no frame is pending (no frame completed yet in this
		/// recording), the frame is accepted only if amj() is within GetMaxSyncDelay; otherwise it
		/// stays current and keeps collecting data. Later frames skip that check. In secondary
		/// mode, a frame that is not video-ready is passed on only when a pending frame exists, and
		/// amc is then called on the pending frame for each secondary channel the current frame
		/// lacks.
		/// </summary>
		private void CompleteCurrentFrame()
		{
			if (pendingFrame == null)
			{
				TimeSpan timeSpan = GetMaxSyncDelay();
				if (currentFrame.amj() > timeSpan)
				{
					return;
				}
				trace.Information(StringTable.cki(-705132675), new object[]
				{
					currentFrame.amj().TotalMilliseconds
				});
			}
			if (videoMode.HasSecondaryChannel && !currentFrame.IsVideoReady)
			{
				if (pendingFrame == null)
				{
					return;
				}
				for (int i = 0; i < secondaryChannels.Length; i++)
				{
					if (!currentFrame.amd(false, i))
					{
						pendingFrame.amc(currentFrame, false, i);
					}
				}
			}
			if (gyroTracker != null)
			{
				gyroTracker.dmc(currentFrame);
			}
			// Global timing registers one good frame per completed frame, using amk() rounded to
			// whole milliseconds.
			globalStatistics.RegisterGoodFrame((long)Math.Round(currentFrame.amk().TotalMilliseconds), null);
			primarySyncDelta.AddMeasurement(currentFrame.amj().TotalSeconds);
			if (videoMode.HasSecondaryChannel)
			{
				secondarySyncDelta.AddMeasurement(currentFrame.aml().TotalSeconds);
			}
			// The previous pending frame is queued only now, so each completed frame reaches the
			// processing thread one completion later.
			if (pendingFrame != null)
			{
				completedFrames.Enqueue(pendingFrame);
				frameCompletedEvent.Set();
			}
			completedFrameCount++;
			pendingFrame = currentFrame;
			// An empty free pool means processing fell behind by the whole pool. Capture then
			// stops filling frames and the error is reported.
			if (!freeFrames.TryDequeue(out currentFrame))
			{
				currentFrame = null;
				ReportError(new NoFrameAvailableException());
			}
		}

		/// <summary>
		/// Ramps linearly from minSyncDelay at the start to maxSyncDelay at 5 s of chronometer
		/// time, then stays there. At 30 fps and 2.5 s: num = 0.5, so ticks = 0.5·83333 +
		/// 0.5·333333 = 208333, about 20.8 ms. At 10 s the formula gives 583333, which is clamped
		/// to 333333.
		/// </summary>
		private TimeSpan GetMaxSyncDelay()
		{
			TimeSpan value = chronometer.Value;
			double num = value.TotalMilliseconds / 5000.0;
			double ticks = minSyncDelay.Ticks * (1.0 - num) + maxSyncDelay.Ticks * num;
			double num2 = Math.Max(minSyncDelay.Ticks, Math.Min((double)maxSyncDelay.Ticks, ticks));
			return new TimeSpan((long)Math.Round(num2));
		}

		/// <summary>
		/// Sound is attached, with its arrival time, to whatever frame is current when it arrives.
		/// Empty buffers and data arriving while no frame is available are dropped.
		/// </summary>
		private void OnSoundDataReady(object sender, SoundDataReadyArgs args)
		{
			if (!isRecording)
			{
				return;
			}
			if (args.Data == null || args.DataLength == 0)
			{
				return;
			}
			TimeSpan value = chronometer.Value;
			lock (syncRoot)
			{
				if (currentFrame != null)
				{
					currentFrame.amf(args.Data, args.DataLength, value);
				}
			}
		}

		/// <summary>
		/// Skeleton data needs a known source, a model for its index and an ISkeletonSource sender.
		/// The model takes the frame first; the frame then stores data through the model's byte
		/// callback. Heights and T-pose data are registered under the number of the frame being
		/// filled.
		/// </summary>
		private void OnSkeletonDataReady(object sender, SkeletonDataReadyArgs args)
		{
			if (!isRecording)
			{
				return;
			}
			if (args.SkeletonFrame == null)
			{
				return;
			}
			TimeSpan value = chronometer.Value;
			lock (syncRoot)
			{
				// The context carries the source's model into the callback passed to amb.
				SkeletonContext context = new SkeletonContext();
				if (currentFrame == null)
				{
					return;
				}
				IVideoSource videoSource = sender as IVideoSource;
				if (videoSource == null)
				{
					return;
				}
				int index = videoSources.IndexOf(videoSource);
				if (index < 0)
				{
					return;
				}
				ISkeletonSource skeletonSource = sender as ISkeletonSource;
				context.Model = ((skeletonModels != null) ? skeletonModels[index] : null);
				if (skeletonSource != null && context.Model != null)
				{
					context.Model.eqm(args.SkeletonFrame);

					currentFrame.amb(index, new RecordingFrame.SkeletonDataCallback(context.ProcessSkeletonBytes), value);

					IEnumerable<ActorHeightData> heights = skeletonSource.GetActorHeights(args.SkeletonFrame);
					IEnumerable<ActorTPoseData> tposeData = skeletonSource.GetActorTPoseData(args.SkeletonFrame);
					actorHeights.RegisterHeightValues(index, heights);
					tposeDetector.RegisterTPoseValues(index, tposeData, completedFrameCount + 1);
				}
			}
		}

		/// <summary>
		/// Moves completed frames through alz into spare frames for the writer. If no frame arrives
		/// in time while recording (5 s for the first wait, 2 s after the first pass), it logs the
		/// pipeline state and throws, which reports an error and ends the thread. It ends normally
		/// once the queue is empty after a stop.
		/// </summary>
		private void ProcessingLoop()
		{
			trace.Information(StringTable.cki(-705132752));
			ManualResetEvent[] waitHandles = new ManualResetEvent[]
			{
				stopEvent,
				frameCompletedEvent
			};
			int timeout = 5000;
			try
			{
				for (;;)
				{
					// Reset before dequeuing, as in the writing thread, so the signal for a frame
					// queued after a failed dequeue is not lost.
					frameCompletedEvent.Reset();
					RecordingFrame recordingFrame;
					if (!completedFrames.TryDequeue(out recordingFrame))
					{
						if (!isRecording)
						{
							break;
						}
						if (WaitHandle.WaitAny(waitHandles, timeout) == WaitHandle.WaitTimeout)
						{
							bool frameIncomplete;
							bool lockTaken = false;
							// Polls for syncRoot in 100 ms slices, so a stop during the wait lets
							// the loop go back and drain instead of blocking.
							while (isRecording && !(lockTaken = Monitor.TryEnter(syncRoot, 100)))
							{
							}
							if (!lockTaken)
							{
								continue;
							}
							try
							{
								// Computed under the lock and used after it to choose the
								// exception. FrameIncompleteException is thrown when nothing has
								// completed yet and the current frame fails amg();
								// WriterStalledException is thrown otherwise.
								frameIncomplete = pendingFrame == null && currentFrame != null && !currentFrame.amg();
								StringBuilder stringBuilder = new StringBuilder(StringTable.cki(-705132786));
								stringBuilder.AppendLine();
								stringBuilder.AppendFormat(StringTable.cki(-705132571), pendingFrame != null);
								stringBuilder.AppendLine();
								stringBuilder.AppendFormat(StringTable.cki(-705132601), currentFrame != null);
								if (currentFrame != null)
								{
									stringBuilder.AppendLine();
									stringBuilder.AppendFormat(StringTable.cki(-705132634), currentFrame.amj().TotalMilliseconds);
									stringBuilder.AppendLine();
									stringBuilder.AppendFormat(StringTable.cki(-705132662), string.Join(StringTable.cki(-705132441), videoSources.Select((IVideoSource source, int index) => currentFrame.amd(true, index))));
									if (videoMode.HasSecondaryChannel)
									{
										stringBuilder.AppendLine();
										stringBuilder.AppendFormat(StringTable.cki(-705132433), currentFrame.aml().TotalMilliseconds);
										stringBuilder.AppendLine();
										stringBuilder.AppendFormat(StringTable.cki(-705132459), string.Join(StringTable.cki(-705132441), videoSources.Select((IVideoSource source, int index) => currentFrame.amd(false, index))));
									}
								}
								trace.Warning(stringBuilder.ToString());
							}
							finally
							{
								Monitor.Exit(syncRoot);
							}
							if (frameIncomplete)
							{
								throw new FrameIncompleteException();
							}
							throw new WriterStalledException();
						}
					}
					else
					{
						try
						{
							RecordingFrame spareFrame;

							// Every processed result needs a spare frame, so an empty spare pool
							// is an error.
							if (!spareFrames.TryDequeue(out spareFrame))
							{
								throw new SpareFrameMissingException();
							}

							recordingFrame.alz(spareFrame, primaryChannels, secondaryChannels);

							processedFrames.Enqueue(spareFrame);
							frameProcessedEvent.Set();
						}
						finally
						{
							// The completed frame is reset and returned to the free pool even if
							// processing failed.
							recordingFrame.amh();
							
							freeFrames.Enqueue(recordingFrame);
						}
					}
					timeout = 2000;
				}
			}
			catch (Exception exception)
			{
				ReportError(exception);
			}
			finally
			{
				trace.Information(StringTable.cki(-705132496));
			}
		}

		public Action<Exception> GetErrorHandler()
		{
			Action<Exception> result;
			lock (errorLock)
			{
				result = errorHandler;
			}
			return result;
		}

		public void SetErrorHandler(Action<Exception> handler)
		{
			lock (errorLock)
			{
				errorHandler = handler;
			}
		}

		/// <summary>
		/// Sets the stop event and reports the message as an error. Recording stays flagged as
		/// active, so StopRecording is still needed to join the threads and close the writer.
		/// </summary>
		public void FailRecording(string message)
		{
			stopEvent.Set();
			ReportError(new Exception(message));
		}

		/// <summary>
		/// Only the first error per recording is passed on. The handler is read under errorLock and
		/// handed to DelegateHelper.InvokeAsync.
		/// </summary>
		private void ReportError(Exception exception)
		{
			lock (errorLock)
			{
				if (errorReported)
				{
					return;
				}
				errorReported = true;
			}
			Action<Exception> action = GetErrorHandler();
			if (action != null)
			{
				DelegateHelper.InvokeAsync<Exception>(action, exception);
			}
		}

		/// <summary>
		/// Any status other than Started during a recording is reported as an error. The sender
		/// must be an IVideoSource, or the cast throws.
		/// </summary>
		private void OnSourceStatusChanged(object sender, EventArgs args)
		{
			if (!isRecording)
			{
				return;
			}
			IVideoSource source = (IVideoSource)sender;
			if (source.Status != VideoSourceStatus.Started)
			{
				ReportError(new InvalidOperationException(ErrorMessages.dox()));
			}
		}

		static RecordingEngine()
		{
			trace = new TraceWriter(typeof(RecordingEngine));
		}

		/// <summary>
		/// index is the source's position, supplied by the indexed Select overload. It selects the
		/// video mode entry and, when presets are given, the preset at the same position (dfj for
		/// primary, dfl for secondary); otherwise ChannelSettings.fwq is used.
		/// </summary>
		private sealed class ChannelBuilder
		{
			public RecordingEngine.StatisticsFactory Statistics;

			public ChannelFactory Factory;

			public VideoChannel CreatePrimaryChannel(IVideoSource source, int index)
			{
				return Factory.axm(Statistics.VideoMode[index].PrimaryChannelDescriptor, source, (Statistics.ChannelPresets == null) ? ChannelSettings.fwq : Statistics.ChannelPresets.ElementAt(index).dfj(), Statistics.PrimaryOptions);
			}

			public VideoChannel CreateSecondaryChannel(IVideoSource source, int index)
			{
				return Factory.axm(Statistics.VideoMode[index].SecondaryChannelDescriptor, source, (Statistics.ChannelPresets == null) ? ChannelSettings.fwq : Statistics.ChannelPresets.ElementAt(index).dfl(), Statistics.SecondaryOptions);
			}

			public GyroChannel CreateGyroChannel(IGyroSource source, GyroDescriptor descriptor)
			{
				return Factory.axm(source, descriptor.axh());
			}

			public SkeletonChannel CreateSkeletonChannel(IVideoSource source)
			{
				return Factory.axm((ISourceBase)source, source as ISkeletonSource);
			}
		}

		/// <summary>
		/// Holds a model so that ProcessSkeletonBytes can be passed as a SkeletonDataCallback; it
		/// returns Model.eqn's result for the bytes, starting at offset 0.
		/// </summary>
		private sealed class SkeletonContext
		{
			public SkeletonModel Model;

			public int ProcessSkeletonBytes(byte[] data)
			{
				return Model.eqn(data, 0);
			}
		}

		/// <summary>
		/// Carries the constructor's mode, presets and options to ChannelBuilder. Both factory
		/// methods create statistics with the same parameters as globalStatistics.
		/// </summary>
		private sealed class StatisticsFactory
		{
			public CompoundVideoMode VideoMode;

			public IEnumerable<ChannelPreset> ChannelPresets;

			public CompressionOptions PrimaryOptions;

			public CompressionOptions SecondaryOptions;

			public VideoSourceStatistics CreatePrimaryStatistics(IVideoSource source)
			{
				return new VideoSourceStatistics(0.1, 300, 10, (double)VideoMode.FramesPerSecond, 0.1, 0.35);
			}

			public VideoSourceStatistics CreateSecondaryStatistics(IVideoSource source)
			{
				return new VideoSourceStatistics(0.1, 300, 10, (double)VideoMode.FramesPerSecond, 0.1, 0.35);
			}
		}
	}
}
