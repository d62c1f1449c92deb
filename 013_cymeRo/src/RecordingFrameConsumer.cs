using System;
using System.Collections.Generic;
using System.IO;
using cytaRia;
using cymeRo.Core.Recording;
using zalleLixSkeletonModels;

internal sealed class RecordingFrameConsumer : CompositeFrameConsumerBase<RecordingFrame>
{
	/// <summary>
	/// Writes recording frames to a network stream, prefixing the first write after a reset with
	/// the compound video header.
	/// </summary>
	private sealed class RecordingFrameWriter : CompositeFrameConsumerBase<RecordingFrame>.asd, IDisposable
	{
		private readonly IStreamEndpoint endpoint;

		private readonly cymeRo.Base.VideoSource.CompoundVideoMode videoMode;

		private readonly CompoundVideoWriter headerWriter;

		private int frameIndex;

		private long bytesWritten;

		private readonly object syncRoot = new object();


		public RecordingFrameWriter(IStreamEndpoint endpoint, cymeRo.Base.VideoSource.CompoundVideoMode videoMode, IEnumerable<zalleLixDepthSensorCalibration.VideoRotation> rotations)
		{
			this.endpoint = endpoint;
			this.videoMode = videoMode;
			headerWriter = new CompoundVideoWriter(videoMode, rotations);
		}


		public override RecordingStatisticsContainer Statistics
		{
			get
			{
				return null;
			}
		}


		public long GetBytesWritten()
		{
			lock (syncRoot)
			{
				return bytesWritten;
			}
		}


		public override RecordingFrame CreateFrame()
		{
			return new RecordingFrame(videoMode);
		}


		public void Dispose()
		{
		}


		public override void ApplyActorData(RecordingFrame frame, IActorDataProvider provider)
		{
			frame.dhc(provider);
		}


		/// <summary>
		/// Returns the index of the frame just written, or 0 when no stream exists or the write
		/// failed.
		/// </summary>
		public int WriteFrame(RecordingFrame frame)
		{
			Stream stream = endpoint.Stream;
			if (stream == null)
			{
				return 0;
			}
			bool writeHeader;
			lock (syncRoot)
			{
				// The header goes out only while no bytes have been counted; a reset to zero makes
				// the next frame carry it again.
				writeHeader = (bytesWritten == 0L);
			}
			int num = 0;
			try
			{
				if (writeHeader)
				{
					num += headerWriter.Write(stream);
				}
				num += frame.dhd(stream);
			}
			catch (IOException)
			{
				// On an I/O error the stream is restarted and counters cleared so the next
				// successful frame starts over with a header at index 0.
				endpoint.Restart();
				bytesWritten = 0L;
				frameIndex = 0;
				return 0;
			}
			lock (syncRoot)
			{
				// Only bytes from successful writes are counted; with an 8-byte header and a
				// 100-byte frame the first call adds 108.
				bytesWritten += num;
				return frameIndex++;
			}
		}


		public void WriteActorHeights(int frame, IEnumerable<ActorHeightData> heights)
		{
		}


		public void WriteActorTPoses(int frame, IEnumerable<ActorTPoseData> poses, int count)
		{
		}


		public override void ResetState(IChronometer chronometer)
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
