/*
 * Records a multi-camera capture to a stream: each video source gets a primary-channel codec, plus
 * a secondary one when the mode has it, alongside gyro, sound and skeleton codecs. The public
 * recorder only hands a RecordingSession to the frame-consumer base as its host. The session
 * builds every codec in its constructor and writes the file header at once. Through the host
 * methods it creates frame buffers bound to those codecs, fills them, and writes them through one
 * FrameStreamWriter. Finish then appends a statistics index built from the collected statistics
 * and the actor heights and T-poses, and must come before Dispose closes the writer.
 */
using zalleLixDepthSensorCalibration;
using cytaRia;
using zalleLixMath;
using zalleLixSkeletonModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.Base.Statistics;
using cymeRo.Base.SoundSource;
using cymeRo.Base.Tracking;
using cymeRo.Base.VideoSource;

namespace cymeRo.Core.Recording
{
	/// <summary>
	/// Because ShouldSkipFrame returns false for every index, each frame the base consumes is
	/// passed on to the session's writer.
	/// </summary>
	sealed class CompositeFrameRecorder : CompositeFrameConsumerBase<CompoundVideoBuffers2>
	{
		/// <summary>
		/// The recorder writes the file that the stream holds: its header at once, then every
		/// consumed frame, then the statistics when it stops. It never drops a frame, so it keeps
		/// up to 100 frames (fewer at large resolutions) waiting for the writer.
		/// </summary>
		public CompositeFrameRecorder(Stream stream, CompoundVideoMode mode, double fps, SourceFactory sourceFactory,
			IEnumerable<IVideoSource> videoSources, IEnumerable<VideoRotation> rotations, IEnumerable<IGyroSource> gyroSources,
			ISoundSource soundSource, IEnumerable<TrackingState> calibration, CompressionOptions colorCompressionOptions,
			CompressionOptions depthCompressionOptions, CaptureOptions options, string metadata)
			: base(mode, new RecordingSession(stream, mode, fps, sourceFactory, videoSources, rotations, gyroSources, soundSource,
				calibration, colorCompressionOptions, depthCompressionOptions, options, metadata), 100)
		{
		}

		/// <summary>
		/// Status subscribers are only attached to the base's ended notification, so they hear of
		/// the end of the recording and nothing earlier.
		/// </summary>
		public void AddStatusHandler(EventHandler handler) => AddEndedHandler(handler);

		/// <summary>
		/// The cast always holds because the constructor passes a RecordingSession as host; the
		/// value stays zero until a chronometer is attached.
		/// </summary>
		public TimeSpan Elapsed { get { return ((RecordingSession)host).Elapsed; } }

		public DateTime GetStartTime()
		{
			// This is the wall-clock time taken when AttachChronometer ran, or default(DateTime)
			// before that.
			return ((RecordingSession)host).GetStartTime();
		}

		public VideoRecordStatistics GetStatistics()
		{
			return Statistics.GetRecordStatistics();
		}

		protected override bool ShouldSkipFrame(int index)
        {
            return false;
        }

		// ================================================================================================================================
		//
		//	Nested clases
		//
		// ================================================================================================================================
        
		private sealed class RecordingSession : CompositeFrameConsumerBase<CompoundVideoBuffers2>.IFrameConsumerHost
		{
            /// <summary>
            /// Assigned last in the constructor, after the header is already written.
            /// </summary>
            readonly RecordingStatisticsContainer _statistic;

			public RecordingStatisticsContainer Statistics { get { return _statistic; } }

			public RecordingSession(Stream stream,
                                    CompoundVideoMode mode, 
                                    double fps,
                                    SourceFactory sourceFactory,
                                    IEnumerable<IVideoSource> videoSources,
                                    IEnumerable<VideoRotation> rotations,
                                    IEnumerable<IGyroSource> gyroSources, 
                                    ISoundSource soundSource, 
                                    IEnumerable<TrackingState> calibration,
                                    CompressionOptions colorCompressionOptions,
                                    CompressionOptions depthCompressionOptions,
                                    CaptureOptions options, 
                                    string recordingId)
			{
                _mode = mode;

                // Zip pairs each source with its rotation and stops at the shorter sequence, so 3
                // sources with 2 rotations give 2 codecs; index i selects mode[i] and the i-th
                // calibration entry, which must exist whenever calibration is not null.
                _primaryChannel = videoSources
                    .Zip(rotations, (v, r) => new Pair2<IVideoSource, VideoRotation>(v, r)).Select((s, i) =>
                        sourceFactory.CreateVideoSource(
                           mode[i].PrimaryChannelDescriptor, s.GetFirst(), s.GetSecond(),
                           calibration == null ? PixelBufferPair.Empty : calibration.ElementAt(i).GetPrimaryValue(),
                           colorCompressionOptions)
                    ).ToArray();

                // Left null when the mode has no secondary channel; HasSecondaryChannel and every
                // secondary header and statistics step test exactly that null.
                if (mode.HasSecondaryChannel)
                    _secondaryChannel = videoSources
                        .Zip(rotations, (v, r) => new Pair2<IVideoSource, VideoRotation>(v, r)).Select((s, i) =>
                        sourceFactory.CreateVideoSource(
                           mode[i].SecondaryChannelDescriptor, s.GetFirst(), s.GetSecond(),
                           calibration == null ? PixelBufferPair.Empty : calibration.ElementAt(i).GetSecondaryValue(),
                           depthCompressionOptions)
                    ).ToArray();

                // Each gyro codec gets a buffer sized from that source's raw package size and
                // expected packages per second.
                _gyrgocope = gyroSources.Select((s, i) => sourceFactory.CreateGyroSource(
                    s, FrameWriter.ComputeBufferSize(s.RawGyroDataPackageSize, s.ExpectedRawGyroDataPackagesPerSecond))).ToArray();

                // The double negation means skeleton codecs are created only if every video source
                // implements ISkeletonSource; otherwise _skeletons stays null and no skeleton
                // segment is written.
                if (!videoSources.Any(p => !(p is cymeRo.Base.Tracking.ISkeletonSource)))
                    _skeletons =  videoSources.Select(s => sourceFactory.CreateSkeletonSource(
                        s, s as cymeRo.Base.Tracking.ISkeletonSource)).ToArray();

                // Without a sound source _sound stays null, and the sound segment and its
                // statistics item are omitted.
                if (soundSource != null) _sound = sourceFactory.CreateSoundSource(soundSource);

                // The header is written here, so all codec fields above must be set before
                // CreateHeader reads them.
                _writer = new FrameStreamWriter(stream);
                _writer.WriteHeader(CreateHeader(options, fps, recordingId));

                _statistic = new RecordingStatisticsContainer(mode, videoSources);
            }

            /// <summary>
            /// Returns the writer's byte count, a position in bytes rather than a count of frames.
            /// </summary>
            public long ReadFrameIndex()
            {
                return _writer.GetByteCount();
            }

			public CompoundVideoBuffers2 CreateFrame()
			{
                // Each frame buffer is tied to the mode and to the gyro, sound and skeleton
                // codecs, any of which may be null.
                return new CompoundVideoBuffers2(_mode, _gyrgocope, _sound, _skeletons);
			}

			public void Dispose()
			{
                _writer.Dispose();
			}

            /// <summary>
            /// The secondary array is passed even when it is null, which happens in modes without a
            /// secondary channel.
            /// </summary>
            public void CaptureFrame(CompoundVideoBuffers2 marker, IActorDataProvider actorData)
            {
                marker.ProcessFrame(actorData, _primaryChannel, _secondaryChannel, _gyrgocope, _sound, _skeletons);
            }

            public int ProcessFrame(CompoundVideoBuffers2 marker)
            {
                return marker.WriteReport(_writer);
            }

            /// <summary>
            /// These timing fields are read and written only under _statisticsSync.
            /// </summary>
            TimeSpan _initTime = TimeSpan.Zero;
            readonly object _statisticsSync = new object();
            IChronometer _start = null;

            public void AttachChronometer(IChronometer initialTime)
            {
                // The lock makes _initTime and _start change together, so Elapsed never mixes an
                // old start with a new base; e.g. attaching at 5 s and later reading 12 s gives 7
                // s.
                lock (_statisticsSync)
                {
                    _initTime = initialTime.Value;
                    InvalidateStatistics(DateTime.Now);

                    _start = initialTime;
                }
                // The statistics reset runs outside the lock, after the new timing is in place.
                Statistics.Reset();
            }

            public void Finish()
            {
                // Writes the index through the same writer, so it must run before Dispose.
                _writer.WriteIndex(CreateStatisticsParticle(
                    Statistics.GetGlobalStatistics(),
                    Statistics.GetPrimaryStatistics(),
                    Statistics.GetPrimarySyncAccumulator(),
                    Statistics.GetSecondaryStatistics(),
                    Statistics.GetSecondarySyncAccumulator()));
            }

            /// <summary>
            /// Heights are collected per actor during capture and read back by the skeleton
            /// statistics at Finish.
            /// </summary>
            public void SetActorHeights(int actorIndex, IEnumerable<ActorHeightData> heights)
            {
                _heights.RegisterHeightValues(actorIndex, heights);
            }

            /// <summary>
            /// T-pose and take data are kept per actor together with the frame index at which they
            /// were seen.
            /// </summary>
            public void SetActorTPose(int actorIndex, IEnumerable<ActorTPoseData> tposes, int frameIndex)
            {
                _tpose.RegisterTPoseValues(actorIndex, tposes, frameIndex);
            }

            public TimeSpan Elapsed
            {
                get
                {
                    lock (_statisticsSync)
                    {
                        // _start is null until AttachChronometer runs.
                        if (_start == null)
                            return TimeSpan.Zero;
                        else
                            return _start.Value - _initTime;
                    }
                }
            }

            /// <summary>
            /// Only InvalidateStatistics sets this, with DateTime.Now.
            /// </summary>
            DateTime _start_time;

            public DateTime GetStartTime()
            {
                return _start_time;
            }

            void InvalidateStatistics(DateTime now)
            {
                _start_time = now;
            }

            /// <summary>
            /// Segments are appended in a fixed order: primary, secondary, gyro, sound, skeletons,
            /// each optional one only when present; the recording id is set only when it is
            /// non-empty.
            /// </summary>
            CaptureMetadata CreateHeader(CaptureOptions options, double fps, string recordingId)
            {
                CaptureMetadata header = new CaptureMetadata();
                header.SetSettings(options);
                header.FramesPerSecond = fps;
                header.Segments.Add(CreateHeader(_primaryChannel));
                if (!string.IsNullOrEmpty(recordingId))
                    header.SetRecordingId(recordingId);
                if (HasSecondaryChannel)
                    header.Segments.Add(CreateHeader(_secondaryChannel));
                if (CollectionHelpers.ArrayHasItems(_gyrgocope))
                    header.Segments.Add(CreateHeader(_gyrgocope));
                if (_sound != null)
                    header.Segments.Add(CreateHeader(new[]{ _sound } ));
                if (_skeletons != null)
                    header.Segments.Add(CreateHeader(_skeletons));
                return header;
            }

            /// <summary>
            /// The segment kind comes from the first sensor, so the collection must not be empty;
            /// every sensor then adds its device info.
            /// </summary>
            private ConfigBlock CreateHeader(IEnumerable<ISensorDevice> sensors)
            {
                ConfigBlock header = new ConfigBlock();
                header.SetKind(sensors.First().GetSensorType());
                foreach (ISensorDevice sensor in sensors) header.Entries.Add(sensor.GetDeviceInfo());
                return header;
            }

            /// <summary>
            /// Items follow the same order and the same presence tests as the header segments.
            /// </summary>
            ItemSet CreateStatisticsParticle(
                VideoSourceStatistics globalStatistics, VideoSourceStatistics[] primaryChannelStatistics, 
                StatisticalValueAccumulator primaryChannelConsumingTimeStatistics, 
                VideoSourceStatistics[] secondaryChannelStatistics, 
                StatisticalValueAccumulator secondaryChannelConsumingTimeStatistics)
            {
                ItemSet header = new ItemSet();

                header.Items.Add(CreateSensorStatisticsParticle(globalStatistics, _primaryChannel, 
                    primaryChannelStatistics,  primaryChannelConsumingTimeStatistics));

                if (HasSecondaryChannel) header.Items.Add(CreateSensorStatisticsParticle(globalStatistics, _secondaryChannel, 
                    secondaryChannelStatistics, secondaryChannelConsumingTimeStatistics));

                if (CollectionHelpers.ArrayHasItems(_gyrgocope)) header.Items.Add(CreateSensorStatisticsParticle(_gyrgocope));

                if (_sound != null) header.Items.Add(CreateSensorStatisticsParticle(new[] { _sound }));

                if (_skeletons != null) header.Items.Add(CreateSensorStatisticsParticle(_skeletons));

                return header;
            }

            /// <summary>
            /// A null sensor still adds an empty ByteBlock, so item positions keep matching sensor
            /// positions.
            /// </summary>
            private BinaryContainer CreateSensorStatisticsParticle(IEnumerable<ISensorDevice> sensors)
            {
                BinaryContainer header = new BinaryContainer();
                foreach (ISensorDevice descriptor in sensors) 
                {
                    ByteBlock statParticle = (descriptor != null) ? descriptor.GetSensorFormat() :
                        new ByteBlock();
                    header.Items.Add(statParticle);
                }
                return header;
            }

            /// <summary>
            /// Unlike the general overload, a null codec adds no placeholder, so the item count can
            /// be lower than the array length; the index i serves as the actor index for the
            /// heights and takes.
            /// </summary>
            BinaryContainer CreateSensorStatisticsParticle(SkeletonCodec[] skeletons)
            {
                BinaryContainer header = new BinaryContainer();
                for (int i = 0; i < skeletons.Length; i++)
                {
                    if (skeletons[i] != null)
                    {
                        SkeletonDataSet data = new SkeletonDataSet();
                        data.AddActorHeights(_heights.GetHeights(i));
                        data.AddTakes(_tpose.GetTakesData(i));
                        skeletons[i].SetLayout(data);
                        header.Items.Add(skeletons[i].GetSensorFormat());
                    }
                }
                return header;
            }

            /// <summary>
            /// The shared global statistics and the interval accumulator form the payload, and each
            /// session then contributes its own format; sensorStatistics needs at least as many
            /// entries as the session array.
            /// </summary>
            private BinaryContainer CreateSensorStatisticsParticle(VideoSourceStatistics sourceStatistics, 
                IDeviceSession[] marker, 
                VideoSourceStatistics[] sensorStatistics, 
                StatisticalValueAccumulator accumulator)
            {
                BinaryContainer headerV = new BinaryContainer();
                FrameStatistics headerS = new FrameStatistics();
                headerS.FrameGapsPerSecond = sourceStatistics.FrameGapsPerSecond;
                headerS.FramesPerSecond = sourceStatistics.FramesPerSecond;
                headerS.SetFrameIntervals(accumulator.CurrentValue);
                headerS.LongestFrameGap = sourceStatistics.LongestFrameGap;
                headerS.TotalFrameGaps = sourceStatistics.TotalFrameGaps;
                headerV.SetPayloadBytes(headerS.ToBytes());

                for (int m = 0; m < marker.Length; m++)
                {
                    IDeviceSession s = marker[m];

                    // Session state is updated before GetSensorFormat on the last line of the
                    // loop, so the format written includes these per-sensor statistics.
                    s.GetSessionState().BadFramesPerSecond = sensorStatistics[m].BadFramesPerSecond;
                    s.GetSessionState().FrameGapsPerSecond = sensorStatistics[m].FrameGapsPerSecond;
                    s.GetSessionState().FramesPerSecond = sensorStatistics[m].FramesPerSecond;
                    s.GetSessionState().LongestBadFramesSegment = sensorStatistics[m].LongestBadFramesSegment;
                    s.GetSessionState().SetLongestFrameGap(sensorStatistics[m].LongestFrameGap);
                    s.GetSessionState().TotalBadFrames = sensorStatistics[m].TotalBadFrames;
                    s.GetSessionState().TotalFrameGaps = sensorStatistics[m].TotalFrameGaps;

                    headerV.Items.Add(s.GetSensorFormat());
                }
                return headerV;
            }

            readonly CompoundVideoMode _mode;
			readonly IDeviceSession[] _primaryChannel;
			readonly IDeviceSession[] _secondaryChannel;
			readonly GyroQuaternionCodec[] _gyrgocope;
			readonly UncompressedSoundCodec     _sound;
			readonly SkeletonCodec[] _skeletons;
			readonly FrameStreamWriter _writer;
			readonly ActorHeightsEstimate _heights = new ActorHeightsEstimate();
			readonly ActorTPoseAndTakesDetector _tpose = new ActorTPoseAndTakesDetector();

			/// <summary>
			/// True exactly when the constructor built secondary codecs, which happens only when
			/// the mode reports a secondary channel.
			/// </summary>
			bool HasSecondaryChannel { get { return _secondaryChannel != null; } }
		}
    }
}
