/*
 * Records compound video frames to a stream. The consumer gives the base class a
 * RecordingFrameWriter and the value 100. The writer fills frames from actor data providers and
 * serialises them to the endpoint's stream. A header from CompoundVideoWriter is written whenever
 * bytesWritten is zero. AttachChronometer and a failed write both reset that count and the frame
 * counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using cytaRia;
using cymeRo.Core.Recording;
using zalleLixSkeletonModels;

internal sealed class RecordingFrameConsumer : CompositeFrameConsumerBase<RecordingFrame>
{
	public RecordingFrameConsumer(IStreamEndpoint endpoint, cymeRo.Base.VideoSource.CompoundVideoMode videoMode, IEnumerable<zalleLixDepthSensorCalibration.VideoRotation> rotations)
		: base(videoMode, new RecordingFrameWriter(endpoint, videoMode, rotations), 100)
	{
	}

	private sealed class RecordingFrameWriter : CompositeFrameConsumerBase<RecordingFrame>.IFrameConsumerHost
	{
		private readonly IStreamEndpoint endpoint;

		private readonly cymeRo.Base.VideoSource.CompoundVideoMode videoMode;

		private readonly CompoundVideoWriter headerWriter;

		private int frameIndex;

		private long bytesWritten;

		/// <summary>
		/// Guards bytesWritten and frameIndex, which ProcessFrame, ReadFrameIndex and
		/// AttachChronometer read and update.
		/// </summary>
		private readonly object syncRoot = new object();


		public RecordingFrameWriter(IStreamEndpoint endpoint, cymeRo.Base.VideoSource.CompoundVideoMode videoMode, IEnumerable<zalleLixDepthSensorCalibration.VideoRotation> rotations)
		{
			this.endpoint = endpoint;
			this.videoMode = videoMode;
			headerWriter = new CompoundVideoWriter(videoMode, rotations);
		}


		public RecordingStatisticsContainer Statistics
		{
			get
			{
				return null;
			}
		}


		public long ReadFrameIndex()
		{
			lock (syncRoot)
			{
				return bytesWritten;
			}
		}


		public RecordingFrame CreateFrame()
		{
			return new RecordingFrame(videoMode);
		}


		public void Dispose()
		{
		}


		public void CaptureFrame(RecordingFrame frame, IActorDataProvider provider)
		{
			frame.CopyFrom(provider);
		}


		public int ProcessFrame(RecordingFrame frame)
		{
			Stream stream = endpoint.Stream;
			// With no stream, the frame is dropped and 0 is returned without advancing the
			// counter.
			if (stream == null)
			{
				return 0;
			}
			bool writeHeader;
			lock (syncRoot)
			{
				writeHeader = (bytesWritten == 0L);
			}
			int frameBytes = 0;
			try
			{
				if (writeHeader)
				{
					frameBytes += headerWriter.Write(stream);
				}
				frameBytes += frame.WriteTo(stream);
			}
			catch (IOException)
			{
				// A write failure restarts the endpoint and zeroes both counters, so the next
				// frame starts a fresh stream with a header.
				endpoint.Restart();
				bytesWritten = 0L;
				frameIndex = 0;
				return 0;
			}
			lock (syncRoot)
			{
				bytesWritten += frameBytes;
				// Returns the index before incrementing it: the first frame written after a reset
				// gets 0, the next gets 1.
				return frameIndex++;
			}
		}


		public void SetActorHeights(int frame, IEnumerable<ActorHeightData> heights)
		{
		}


		public void SetActorTPose(int frame, IEnumerable<ActorTPoseData> poses, int count)
		{
		}


		public void AttachChronometer(IChronometer chronometer)
		{
			lock (syncRoot)
			{
				bytesWritten = 0L;
				frameIndex = 0;
			}
		}


		public void Finish()
		{
		}
	}
}
