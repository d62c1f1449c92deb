/*
 * Exports one item of a color track from a video file to an AVI file on a background thread. Start
 * runs Prepare, which wires the matching player channel to a renderer that writes into the AVI
 * video stream, then launches a BackgroundWorker that steps the player through the frames. Pause
 * keeps startFrame so that Resume continues from there, while Cancel and errors set ErrorMessage.
 * Reaching Completed or Error triggers Dispose, and the control methods and completion actions
 * share the syncStatus lock.
 */
using System;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Threading;

using SharpAvi;
using SharpAvi.Codecs;
using SharpAvi.Output;
using ellaZa;
using ellaZa.Format;
using ellaZa.Player;
using ellaZa.WpfTools;
using cytaRia;

namespace cymeRo.Converter
{
	/// <summary>
	/// Converts one item on a supported track to AVI.
	/// Perfoms conversion on a background thread.
	/// </summary>
	class ExportTask : TaskBase
	{
		/// <summary>
		/// Taken by every control method and completion action so that status checks and
		/// transitions do not interleave.
		/// </summary>
		readonly object syncStatus = new object();
		FileStream inputStream;
		VideoReader reader;
		Player player;
		AviWriter writer;
		IVideoEncoder encoder;
		AsyncVideoStreamWrapper videoStream;
		BackgroundWorker worker;
		/// <summary>
		/// Where the next worker run begins; DoWork stores the frame it stopped at, so Resume
		/// continues from there.
		/// </summary>
		volatile int startFrame;
		int compressionQuality = 100;

		public int TrackIndex { get; set; }
		public int ItemIndex { get; set; }
		public FourCC Codec { get; set; }
		public int CompressionQuality { get { return compressionQuality; } set { compressionQuality = value; } }

		#region Task initialization

		/// <summary>
		/// Each failure sets ErrorMessage and returns; that makes Status Error, so Dispose releases
		/// whatever was opened, and Start checks Status afterwards.
		/// </summary>
		void Prepare()
		{
			try
			{
				inputStream = File.OpenRead(InputFileName);
				reader = new VideoReader(inputStream);
			}
			catch (Exception ex)
			{
				ErrorMessage = string.Format("Error opening input file '{0}':\r\n{1}", InputFileName, ex.Message);
				return;
			}

			try
			{
				writer = new AviWriter(OutputFileName);
			}
			catch (Exception ex)
			{
				ErrorMessage = string.Format("Error opening output file '{0}':\r\n{1}", OutputFileName, ex.Message);
				return;
			}

			if (!FindSourceTrackAndItem())
			{
				ErrorMessage = string.Format("Track {0} item {1} either does not exist or contains non-color data.", TrackIndex + 1, ItemIndex + 1);
				return;
			}

			try
			{
				SetupPlayer();
				// Single throws unless exactly one channel matches, which the outer catch reports
				// as a setup error.
				var exportedChannel = player.Channels.OfType<VideoChannel>().Single(c => c.TrackIndex == TrackIndex && c.ItemIndex == ItemIndex);
				
				try
				{
					encoder = CreateEncoder(exportedChannel);
				}
				catch (Exception ex)
				{
					ErrorMessage = string.Format("Error setting up the encoder: {0}", ex.Message);
					return;
				}

				// Needs the encoder from CreateEncoder, and the renderer below sizes its buffer
				// from the Width and Height set here.
				SetupWriter(exportedChannel);

				exportedChannel.Renderer = new AviVideoStreamRenderer(videoStream, exportedChannel.BitmapFormat);
			}
			catch (Exception ex)
			{
				ErrorMessage = string.Format("Error setting up the export task.\r\n{0}", ex.Message);
				return;
			}
		}
		
		bool FindSourceTrackAndItem()
		{
			// ElementAtOrDefault returns null for an index outside the sequence, so bad indices
			// fail the check instead of throwing.
			var track = reader.Header.TrackHeaders.ElementAtOrDefault(TrackIndex);
			if (track != null && track.Kind == TrackKind.Color)
			{
				var item = track.ItemHeaders.ElementAtOrDefault(ItemIndex);
				if (item != null)
					return true;
			}
			
			return false;
		}

		void SetupPlayer()
		{
			player = new Player(reader, new JpegDecompressorFactory(), null);
			player.HideBackground = false;
		}

		void SetupWriter(VideoChannel exportedChannel)
		{
			writer.FramesPerSecond = (decimal)reader.Header.FramesPerSecond;

			videoStream = writer.AddVideoStream().WithEncoder(encoder).Async();
			videoStream.Name = exportedChannel.ChannelKind;
			videoStream.Width = exportedChannel.ImageWidth;
			videoStream.Height = exportedChannel.ImageHeight;
		}

		/// <summary>
		/// Uncompressed and Motion JPEG get dedicated encoders; any other FourCC goes to the MPEG-4
		/// encoder, built through a factory inside the wrapper.
		/// </summary>
		IVideoEncoder CreateEncoder(VideoChannel exportedChannel)
		{
			if (Codec == KnownFourCCs.Codecs.Uncompressed)
				return new RgbVideoEncoder(exportedChannel.ImageWidth, exportedChannel.ImageHeight);
			if (Codec == KnownFourCCs.Codecs.MotionJpeg)
				return new MotionJpegVideoEncoderWpf(exportedChannel.ImageWidth, exportedChannel.ImageHeight, CompressionQuality);

			return new SingleThreadedVideoEncoderWrapper(() => new Mpeg4VideoEncoder(exportedChannel.ImageWidth, exportedChannel.ImageHeight,
				reader.Header.FramesPerSecond, reader.FrameCount, CompressionQuality, Codec));
		}

		/// <summary>
		/// Releases the worker, stream, encoder and writer, deletes the output on Error, then
		/// releases the player and input; null checks let it run after a partial Prepare.
		/// </summary>
		void Dispose()
		{
			if (worker != null)
			{
				worker.Dispose();
				worker = null;
			}

			if (videoStream != null)
			{
				videoStream.Dispose();
				videoStream = null;
			}

			if (encoder as IDisposable != null)
				((IDisposable)encoder).Dispose();
			encoder = null;

			if (writer != null)
			{
				writer.Close();
				writer = null;
			}

			if (Status == TaskStatus.Error)
			{
				// If there was an error, delete the bad output file.
				try
				{
					File.Delete(OutputFileName);
				}
				catch { }
			}

			if (player != null)
			{
				player.Dispose();
				player = null;
			}

			if (inputStream != null)
			{
				inputStream.Close();
				reader = null; // Lives above inputStream.
				inputStream = null;
			}
		}

		#endregion

		#region Status management

		/// <summary>
		/// Starts the conversion in background.
		/// </summary>
		public override void Start()
		{
			lock (syncStatus)
			{
				CheckStatusIsValid(TaskStatus.Pending);

				Prepare();
				if (Status == TaskStatus.Pending) // Preparation may set Status to Error if failed.
				{
					// Sizes are counted in progress updates, one per frame: at 25 frames per
					// second the window is 125 and the warm-up is 75.
					ResetTimeCalculation((int)(5d * reader.Header.FramesPerSecond), (int)(3d * reader.Header.FramesPerSecond));
					CreateAndStartWorker();
					// Completion actions take syncStatus, so they cannot see Status before this
					// assignment even if the worker finishes at once.
					Status = TaskStatus.InProgress;
				}
			}
		}

		/// <summary>
		/// Cancels the conversion. Resuming is not possible afterwards.
		/// </summary>
		public override void Cancel()
		{
			lock (syncStatus)
			{
				// From Paused there is no worker to stop; setting ErrorMessage moves Status to
				// Error, which disposes everything and deletes the partial output.
				CheckStatusIsValid(TaskStatus.InProgress, TaskStatus.Paused);
			
				if (Status == TaskStatus.InProgress)
					StopAndDisposeWorker();

				ErrorMessage = "Cancelled by user.";
			}
		}

		/// <summary>
		/// Pauses task execution, so it can be resumed later.
		/// </summary>
		public override void Pause()
		{
			lock (syncStatus)
			{
				CheckStatusIsValid(TaskStatus.InProgress);

				StopAndDisposeWorker();

				Status = TaskStatus.Paused;
			}
		}

		/// <summary>
		/// Resumes paused task.
		/// </summary>
		public override void Resume()
		{
			lock (syncStatus)
			{
				CheckStatusIsValid(TaskStatus.Paused);

				CreateAndStartWorker();

				Status = TaskStatus.InProgress;
			}
		}

		/// <summary>
		/// Handles changes of the task <see cref="Status"/>.
		/// </summary>
		protected override void OnStatusChanged()
		{
			if (Status == TaskStatus.Completed || Status == TaskStatus.Error)
				Dispose();

			base.OnStatusChanged();
		}

		void CreateAndStartWorker()
		{
			worker = new BackgroundWorker { WorkerSupportsCancellation = true };
			worker.DoWork += worker_DoWork;
			worker.RunWorkerCompleted += worker_RunWorkerCompleted;
			worker.RunWorkerAsync(startFrame);
		}

		/// <summary>
		/// Stops background work and destroys corresponding background worker.
		/// </summary>
		/// <returns>True, if background work was cancelled.</returns>
		bool StopAndDisposeWorker()
		{
			bool cancelled = false;
			using (var completedEvent = new ManualResetEvent(false))
			{
				// The event raises even if BackgroundWorker has been cancelled.
				worker.RunWorkerCompleted +=
					(o, e) =>
					{
						try
						{
							// This handler may run after the using block has disposed the event,
							// for example when the wait below timed out.
							completedEvent.Set();
						}
						catch (ObjectDisposedException) { }
						cancelled = e.Cancelled;
					};

				// We will wait for the event only if background work is running.
				if (worker.IsBusy)
				{
					// Initiate cancellation...
					worker.CancelAsync();
					// ...and wait a reasonable amount of time.
					completedEvent.WaitOne(2000);
				}
			}
			// Reached once the worker has completed or the 2000 ms wait has run out; a worker that
			// was not busy is disposed without waiting.
			worker.Dispose();
			worker = null;

			return cancelled;
		}

		#endregion

		#region Background encoding

		void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			var bw = (BackgroundWorker)sender;

			int frameIndex;
			// Runs on the worker thread and checks for cancellation before every frame, so a pause
			// stops between frames.
			for (frameIndex = startFrame; frameIndex < reader.FrameCount; frameIndex++)
			{
				if (bw.CancellationPending)
					break;

				// Progress is frameIndex over FrameCount: frame 50 of 200 gives 0.25, and the last
				// frame gives 199/200, which is 0.995.
				player.FrameIndex = frameIndex;

				// Report progress only in cycle to avoid marshalling to UI
				Progress = (decimal)frameIndex / reader.FrameCount;
			}

			// On a full run frameIndex ends equal to FrameCount, the value
			// worker_RunWorkerCompleted tests through startFrame.
			if (frameIndex > 0)
				videoStream.EndWriteFrame(); // Because renderer works in BeginUsing-EndUsing fashion.

			// Save the index at which we can start later to support pausing.
			startFrame = frameIndex;
		}

		/// <summary>
		/// A DoWork exception becomes an error, reaching FrameCount completes the task, and a
		/// paused or cancelled run changes nothing; the chosen action runs through
		/// DelegateHelper.InvokeAsync under syncStatus.
		/// </summary>
		void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			Action action = null;
			if (e.Error != null)
			{
				action = () =>
				{
					lock (syncStatus)
					{
						if (Status != TaskStatus.Error) // Do not overwrite old error message.
							ErrorMessage = string.Format("Error while encoding: {0}", e.Error.Message);
					}
				};
			}
			else if (!e.Cancelled && startFrame == reader.FrameCount)
			{
				action = () =>
				{
					lock (syncStatus)
					{
						if (Status == TaskStatus.InProgress) // Maybe the task was cancelled or paused.
							Status = TaskStatus.Completed;
					}
				};
			}

			if (action != null)
				DelegateHelper.InvokeAsync(action);
		}

		#endregion

		#region Nested classes

		/// <summary>
		/// Converts each produced frame to 32-bit pixels in one shared buffer for the AVI stream,
		/// ending the previous frame's write before refilling the buffer; the worker ends the last
		/// frame.
		/// </summary>
		class AviVideoStreamRenderer : IImageRenderer
		{
			readonly AsyncVideoStreamWrapper stream;
			readonly BitmapFormat sourceFormat;
			readonly byte[] buffer;
			readonly Action<byte[]> source2Buffer;
			bool isFirstFrame = true;

			public AviVideoStreamRenderer(AsyncVideoStreamWrapper stream, BitmapFormat sourceFormat)
			{
				this.stream = stream;
				this.sourceFormat = sourceFormat;

				// Four bytes per pixel, so 640 by 480 gives 1,228,800 bytes.
				buffer = new byte[stream.Width * stream.Height * 4];

				// The converter is chosen once; an unsupported format throws, which Prepare
				// reports as a setup error.
				switch (sourceFormat)
				{
					case BitmapFormat.Bgr24: source2Buffer = Bgr24ToBuffer; break;
					case BitmapFormat.Rgb24: source2Buffer = Rgb24ToBuffer; break;
					case BitmapFormat.Bgr32: source2Buffer = Bgr32ToBuffer; break;
					default: throw new NotSupportedException(string.Format("Bitmap format {0} is not supported.", sourceFormat));
				}
			}

			public void Render(IProducedImage image)
			{
				if (!isFirstFrame)
					stream.EndWriteFrame();
				((ILockableBits)image).AccessBits(source2Buffer); // Move image into the buffer.
				stream.BeginWriteFrame(true, buffer, 0, buffer.Length);
				isFirstFrame = false;
			}

			private void Bgr32ToBuffer(byte[] imageBits)
			{
				Buffer.BlockCopy(imageBits, 0, buffer, 0, buffer.Length);
			}

			private void Bgr24ToBuffer(byte[] imageBits)
			{
				ImageConverters.BgrToBgr(imageBits, 3, stream.Width * stream.Height, buffer, 4);
			}

			private void Rgb24ToBuffer(byte[] imageBits)
			{
				ImageConverters.RgbToBgr(imageBits, 3, stream.Width * stream.Height, buffer, 4);
			}
		}

		#endregion
	}
}
