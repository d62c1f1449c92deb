using System;
using System.IO;
using System.Threading.Tasks;
using TaskStatus = cymeRo.Core.Tasks.TaskStatus;

/// <summary>
/// Converts one video file into the program's recording format: the converter made by the given
/// factory writes one frame per call on a worker task, and the progress is the share of its frames
/// written. A task that fails or is cancelled deletes the destination file it began.
/// </summary>
internal sealed class ConversionTask : ProgressTaskBase, IDisposable
{
	private readonly Func<IRecordingBuffer> createConverter;
	private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
	private IRecordingBuffer converter;
	private bool prepared;
	private bool disposed;
	private volatile bool stopRequested;
	private Task worker;

	public ConversionTask(string sourceFileName, string destinationFileName, Func<IRecordingBuffer> createConverter, bool canWorkInBackground)
	{
		SourceFileFullName = Path.GetFullPath(sourceFileName);
		DestinationFileFullName = Path.GetFullPath(destinationFileName);
		this.createConverter = createConverter;
		CanWorkInBackground = canWorkInBackground;
		SetDisplayName(SourceFileFullName);
		SetDescription(DestinationFileFullName);
	}

	public string SourceFileFullName { get; }

	public string DestinationFileFullName { get; }

	/// <summary>
	/// Whether the user may leave the converter while this task runs.
	/// </summary>
	public bool CanWorkInBackground { get; }

	public int DestinationWidth => converter.GetFrameWidth();

	public int DestinationHeight => converter.GetFrameHeight();

	public event EventHandler StatusUpdated
	{
		add { AddStatusChangedHandler(value); }
		remove { RemoveStatusChangedHandler(value); }
	}

	/// <summary>
	/// Completes with true when the conversion has completed, with false when it failed or was
	/// cancelled.
	/// </summary>
	public Task<bool> GetCompletion()
	{
		return completion.Task;
	}

	public bool IsAborted()
	{
		return IsFailed();
	}

	/// <summary>
	/// Starts the conversion; the returned task is the one <see cref="GetCompletion"/> gives.
	/// </summary>
	public new Task Start()
	{
		base.Start();
		return completion.Task;
	}

	/// <summary>
	/// Opens the source and the destination once; a failure ends the task with its message.
	/// </summary>
	public void Prepare()
	{
		if (prepared)
			return;
		prepared = true;
		try
		{
			converter = createConverter();
		}
		catch (Exception exception)
		{
			ErrorMessage = exception.Message;
		}
	}

	/// <summary>
	/// Copies the last converted frame, BGR24, into the buffer with the given stride.
	/// </summary>
	public void GetPreviewFrame(IntPtr buffer, int stride)
	{
		converter.SeekToFrame(buffer, stride);
	}

	protected override void OnStart()
	{
		Prepare();
	}

	protected override void DoCreateResources()
	{
		// The remaining time is estimated as the export tasks do, over seconds of frames.
		double framesPerSecond = converter.GetFrameRate();
		InitializeDepartureCalculator((int)(5 * framesPerSecond), (int)(3 * framesPerSecond));
	}

	protected override void OnResume()
	{
		stopRequested = false;
		worker = Task.Run(new Action(Convert));
	}

	/// <summary>
	/// Waits at most 2 s for the worker to stop after its current frame.
	/// </summary>
	protected override bool OnPause()
	{
		stopRequested = true;
		return worker.Wait(2000);
	}

	protected override void OnStatusChanged()
	{
		base.OnStatusChanged();
		if (Status == TaskStatus.Completed || Status == TaskStatus.Error)
			completion.TrySetResult(Status == TaskStatus.Completed);
	}

	private void Convert()
	{
		try
		{
			while (!stopRequested)
			{
				// The converter's call writes the next frame, and returns false once all are written (its
				// count then says all, even when the source dropped frames that its length counts).
				bool more = converter.ConvertNextFrame();
				if (converter.TotalFrameCount > 0)
					Progress = Math.Min(1d, (double)converter.GetBufferedFrames() / converter.TotalFrameCount);
				if (!more)
				{
					TryInvokeSynchronized(() =>
					{
						if (Status == TaskStatus.InProgress)
							Status = TaskStatus.Completed;
					});
					return;
				}
			}
		}
		catch (Exception exception)
		{
			TryInvokeSynchronized(() =>
			{
				if (Status != TaskStatus.Error)
					ErrorMessage = exception.Message;
			});
		}
	}

	/// <summary>
	/// A task still waiting in the queue is cancelled, which disposes it again once it has failed.
	/// A finished task closes its converter, and one that failed deletes the destination it began.
	/// </summary>
	public void Dispose()
	{
		if (Status == TaskStatus.Enqueued)
		{
			Cancel();
			return;
		}
		if (disposed)
			return;
		disposed = true;
		converter?.Dispose();
		if (Status == TaskStatus.Error && prepared)
		{
			try
			{
				File.Delete(DestinationFileFullName);
			}
			catch
			{
			}
		}
	}
}
