using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace cymeRo.Base.VideoSource.Helpers
{
	/// <summary>
	/// Helper class for averaging several depth frames into one (to reduce noise, etc.).
	/// </summary>
	public sealed class DepthFrameAccumulator
	{
		private readonly IDepthSensor videoSource;
		private readonly bool isPrimary;

		private readonly int accumulateCount;
		/// <summary>
		/// Sums are kept in int so they do not overflow short: 30 frames of 4000 give 120000.
		/// </summary>
		private readonly int[] accumulatedData;

		private readonly int timeout;
		private readonly AutoResetEvent stopEvent = new AutoResetEvent(false);

		private int toAccumulate;
		private int toSkip;

		/// <summary>
		/// Accumulates several subsequent frames from the specified video source and averages them.
		/// </summary>
		/// <remarks>
		/// This method blocks the calling thread until all the necessary frames are accumulated or timeout occurs.
		/// <para/>
		/// This method sets its own event handlers for <see cref="cymeRo.Base.VideoSource.IVideoSource.StatusChanged"/> and <see cref="cymeRo.Base.VideoSource.IVideoSource.PrimaryFrameReady"/> events
		/// (or <see cref="cymeRo.Base.VideoSource.IVideoSource.SecondaryFrameReady"/> event, if the frames are in the secondary channel).
		/// Thus it cannot be used while the normal handlers are active (i.e. before corresponding sensor was initalized or after it was disposed).
		/// </remarks>
		/// <param name="source">The video source.</param>
		/// <param name="accumulateCount">The number of frames to accumulate.</param>
		/// <param name="skipCount">The number of initial frames from the video source to skip. This may be helpful if the initial frames are incorrect due to built-in auto-exposure mechanism being too slow.</param>
		/// <param name="timeoutMilliseconds">Timeout for accumulation.</param>
		/// <returns>Average accumulated frame.</returns>
		/// <exception cref="TimeoutException">If timeout occurs during accumulation.</exception>
		public static short[] Accumulate(IDepthSensor source, int accumulateCount, int skipCount = 0, int timeoutMilliseconds = -1)
		{
			var instance = new DepthFrameAccumulator(source, accumulateCount, skipCount, timeoutMilliseconds);
			return instance.Accumulate();
		}

		private DepthFrameAccumulator(IDepthSensor videoSource, int accumulateCount, int skipCount, int timeout)
		{
			this.videoSource = videoSource;

			this.timeout = timeout;

			this.accumulateCount = accumulateCount;
			toAccumulate = accumulateCount;
			toSkip = skipCount;

			int pixelCount;
			GetDepthFrameInfo(videoSource, out isPrimary, out pixelCount);

			accumulatedData = new int[pixelCount];
		}

		private short[] Accumulate()
		{
			SetEventHandlers();
			bool wasTimeout;
			try
			{
				CheckStatus();
				// The wait ends when the count is reached, when the status leaves Streaming, or on
				// timeout. A timeout of -1 waits forever.
				wasTimeout = !stopEvent.WaitOne(timeout);
				// Throws if the wake-up came from a status change rather than from a full count.
				CheckStatus();
			}
			finally
			{
				// Handlers are removed even on a throw, so the sensor's normal handlers can be
				// used again.
				RemoveHandlers();
			}

			if (wasTimeout)
				throw new TimeoutException("Timeout while accumulating frames.");

			return AverageAccumulatedData();
		}

		private void OnFrameReady(object source, FrameReadyArgs args)
		{
			// Null frames are neither counted nor summed.
			if (args.DataOrNull == null)
				return; // for now we don't care about missed frames

			if (toSkip > 0)
			{
				// ignore initial frames, because the sensor's internal auto-exposure adjusts pretty slow
				toSkip--;
				return;
			}

			if (toAccumulate <= 0)
				return;

			// The array is pinned so that AppendFrame can read it through a pointer. The frame
			// must hold at least pixelCount shorts.
			var handle = GCHandle.Alloc(args.DataOrNull, GCHandleType.Pinned);
			AppendFrame(handle.AddrOfPinnedObject());
			handle.Free();

			// Frames arriving after the count is reached, before the handlers are removed, are
			// neither summed nor counted.
			if (toAccumulate > 0)
			{
				--toAccumulate;
				if (toAccumulate == 0)
					stopEvent.Set();
			}
		}

		unsafe private void AppendFrame(IntPtr frameData)
		{
			fixed (int* accumulatedDataPtr = accumulatedData)
			{
				// Adds the frame element by element, reading accumulatedData.Length shorts from
				// the frame.
				int* end = accumulatedDataPtr + accumulatedData.Length, accumulatedPtr = accumulatedDataPtr;
				short* framePtr = (short*)frameData;
				while (accumulatedPtr < end)
				{
					*accumulatedPtr++ += *framePtr++;
				}
			}
		}

		unsafe private short[] AverageAccumulatedData()
		{
			var accumulatedDataAveraged = new short[accumulatedData.Length];
			fixed (int* accumulatedDataPtr = accumulatedData)
				fixed (short* accumulatedDataAveragedPtr = accumulatedDataAveraged)
				{
					int* end = accumulatedDataPtr + accumulatedData.Length, accumulatedPtr = accumulatedDataPtr;
					short* averagedPtr = accumulatedDataAveragedPtr;
					while (accumulatedPtr < end)
					{
						*averagedPtr++ = (short)(*accumulatedPtr++ / accumulateCount);
					}
				}
			return accumulatedDataAveraged;
		}

		private void OnStatusChanged(object source, EventArgs args)
		{
			// Any status other than Streaming wakes the waiting thread, so its second CheckStatus
			// throws.
			if (videoSource.Status != VideoSourceStatus.Streaming)
			{
				stopEvent.Set();
			}
		}

		private void SetEventHandlers()
		{
			videoSource.StatusChanged += OnStatusChanged;
			if (isPrimary)
				videoSource.PrimaryFrameReady += OnFrameReady;
			else
				videoSource.SecondaryFrameReady += OnFrameReady;
		}

		private void RemoveHandlers()
		{
			videoSource.StatusChanged -= OnStatusChanged;
			if (isPrimary)
				videoSource.PrimaryFrameReady -= OnFrameReady;
			else
				videoSource.SecondaryFrameReady -= OnFrameReady;
		}

		private void CheckStatus()
		{
			if (videoSource.Status != VideoSourceStatus.Streaming)
				throw new InvalidOperationException(string.Format("Video source changed status to {0} while accumulating frames.", videoSource.Status));
		}

		private static void GetDepthFrameInfo(IDepthSensor source, out bool isPrimary, out int pixelCount)
		{
			var currentMode = source.CurrentMode;

			// When both channels carry depth, the primary channel is used.
			if (currentMode.PrimaryChannelDescriptor.IsDepth)
			{
				isPrimary = true;
				pixelCount = currentMode.PrimaryChannelDescriptor.Resolution.TotalPixels;
			}
			else if (currentMode.SecondaryChannelDescriptor != null && currentMode.SecondaryChannelDescriptor.IsDepth)
			{
				isPrimary = false;
				pixelCount = currentMode.SecondaryChannelDescriptor.Resolution.TotalPixels;
			}
			else
			{
				throw new InvalidOperationException("Current mode of the video source does not contain a depth channel.");
			}
		}
	}
}
