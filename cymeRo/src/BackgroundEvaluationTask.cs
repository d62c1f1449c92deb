/*
 * Copies a chosen set of stage/frame positions from a recorded frame source into a new output
 * stream, over a frame range, on a background worker. OnStart opens the input named by GetName and
 * the output named by GetDescription, or a suffixed temporary name when the two match. It then
 * checks that the chosen positions exist, groups them into _wbPlanes and writes a trimmed header.
 * OnResume runs DoWork, which writes each frame's chosen data with timestamps shifted by _offset.
 * On successful completion an index trimmed the same way is written, and a temporary output
 * replaces the input file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Threading;
using cytaRia;
using cymeRo.Core.Tasks;

internal sealed class BackgroundEvaluationTask : ProgressTaskBase, IDisposable
{
	/// <summary>
	/// Pairs a stage (configuration) index with a frame (sensor) index inside that stage; GetStage
	/// returns the first constructor argument and GetFrame the second.
	/// </summary>
	public sealed class StageFrame
	{
		private readonly int _configurationIndex;
		private readonly int _sensorIndex;

		public StageFrame(int configurationIndex, int sensorIndex)
		{
			_configurationIndex = configurationIndex;
			_sensorIndex = sensorIndex;
		}

		public int GetStage() => _configurationIndex;

		public int GetFrame() => _sensorIndex;
	}

	public BackgroundEvaluationTask()
	{
	}

	public IEnumerable<StageFrame> GetFrames()
	{
		return _sensors;
	}

	/// <summary>
	/// Copies the sequence into an array, so later changes to the caller's sequence don't alter the
	/// selection.
	/// </summary>
	public void SetFrames(IEnumerable<StageFrame> sensors)
	{
		_sensors = sensors.ToArray();
	}

	public FrameRange GetFrameRange()
	{
		return _boundaries;
	}

	public void SetFrameRange(FrameRange boundaries)
	{
		_boundaries = boundaries;
	}

	/// <summary>
	/// Adds the handler without a lock: it combines with the current delegate and retries the
	/// compare-exchange until no other thread has replaced _finished between the read and the swap.
	/// </summary>
	public void AddFinishedHandler(EventHandler handler)
	{
		EventHandler current = _finished;
		EventHandler original;
		do
		{
			original = current;
			EventHandler combined = (EventHandler)Delegate.Combine(original, handler);
			current = Interlocked.CompareExchange(ref _finished, combined, original);
		}
		while (!ReferenceEquals(current, original));
	}

	/// <summary>
	/// Same retry loop as AddFinishedHandler but with Delegate.Remove; removing a handler that
	/// isn't present leaves the list as it was.
	/// </summary>
	public void RemoveFinishedHandler(EventHandler handler)
	{
		EventHandler current = _finished;
		EventHandler original;
		do
		{
			original = current;
			EventHandler reduced = (EventHandler)Delegate.Remove(original, handler);
			current = Interlocked.CompareExchange(ref _finished, reduced, original);
		}
		while (!ReferenceEquals(current, original));
	}

	protected override void OnStart()
	{
		try
		{
			_inputFile = File.OpenRead(GetName());
			_inputRecording = new FrameReader(_inputFile, true);
		}
		catch
		{
			// Any failure opening or reading the input becomes the ErrorMessage, and the remaining
			// start steps are skipped.
			ErrorMessage = string.Format(EncryptedResourceLoader.GetString(382321027), GetName());
			return;
		}
		if (!ValidateRecording())
		{
			ErrorMessage = EncryptedResourceLoader.GetString(382321085);
			return;
		}
		// When input and output names match case-insensitively, the output goes to the input name
		// plus a suffix. FinalizeOutputFile later moves it over the input.
		if (String.Compare(GetName(), GetDescription(), true) == 0)
		{
			_newOutputName = GetName() + EncryptedResourceLoader.GetString(382321132);
		}
		try
		{
			_outputFile = File.Create(_newOutputName ?? GetDescription());
			_outputStream = new FrameStreamWriter(_outputFile);
		}
		catch
		{
			ErrorMessage = String.Format(EncryptedResourceLoader.GetString(382321121), _newOutputName ?? GetDescription());
			return;
		}
		// BuildPlanes must run first, since both following steps read _wbPlanes.
		BuildPlanes();
		CreateCopiesOfBackgroundStuffs();
		if (!ValidateAnalysisOptions())
		{
			return;
		}
	}

	/// <summary>
	/// Computes _offset. When the range starts after frame 0, it requires frame Start-1 to be
	/// available and takes the earliest timestamp among the chosen positions. For example, Start 10
	/// with timestamps 4.2s and 4.0s at frame 9 gives an offset of 4.0s. When Start is 0 or no
	/// timestamp is found, the offset stays zero.
	/// </summary>
	private bool ValidateAnalysisOptions()
	{
		_offset = TimeSpan.Zero;
		if (_boundaries.GetStart() != 0)
		{
			if (!_inputRecording.IsFrameAvailable(_boundaries.GetStart() - 1))
			{
				ErrorMessage = String.Format(EncryptedResourceLoader.GetString(382320922), _boundaries.GetStart() - 1);
				return false;
			}
			TimeSpan? first = null;
			for (int i = 0; i < _wbPlanes.Length; ++i)
			{
				for (int j = 0; j < _wbPlanes[i].Length; ++j)
				{
					StageFrame position = _wbPlanes[i][j];
					TimeSpan? currentTime = _inputRecording.GetFrameData().GetTimestamp(position.GetStage(), position.GetFrame());
					if (currentTime != null)
					{
						if (first == null || first > currentTime)
						{
							first = new TimeSpan(currentTime.Value.Ticks);
						}
					}
				}
			}
			if (first != null)
			{
				_offset = first.Value;
			}
		}
		return (true);
	}

	/// <summary>
	/// Returns false when a chosen stage index has no entry in the recording info, or a frame index
	/// lies past that stage's frame list; an empty selection passes.
	/// </summary>
	private bool ValidateRecording()
	{
		//Проверяем, что все сенсоры, использованные в этом задании, присутствуют в записи
		foreach (var position in GetFrames())
		{
			IFrameSourceInfo message = _inputRecording.GetRecordingInfo().GetFrameEntries().ElementAtOrDefault(position.GetStage());
			if (message == null)
				return false;
			if (message.GetFrameList().ElementAtOrDefault(position.GetFrame()) == null) //Проверяем, что такой конкретный сенсор есть в конфиге
				return false;
		}
		return true;
	}

	/// <summary>
	/// Groups the chosen positions by stage in ascending stage and frame order, keeping only stages
	/// with at least one chosen frame. Positions outside the recording are dropped and duplicates
	/// collapse to one. Plane indices can therefore differ from stage indices: choosing (0,1) and
	/// (2,0) gives two planes, the second holding stage 2.
	/// </summary>
	private void BuildPlanes()
	{
		var planes = new List<StageFrame[]>();
		int stageCount = _inputRecording.GetRecordingInfo().GetFrameEntries().Count();
		for (int stage = 0; stage < stageCount; stage++)
		{
			int frameCount = _inputRecording.GetRecordingInfo().GetFrameEntries().ElementAt(stage).GetFrameList().Count();
			var frames = new List<StageFrame>();
			for (int frame = 0; frame < frameCount; frame++)
			{
				StageFrame found = GetFrames().FirstOrDefault(pos => pos.GetStage() == stage && pos.GetFrame() == frame);
				if (found != null)
					frames.Add(found);
			}
			if (frames.Count > 0)
				planes.Add(frames.ToArray());
		}
		_wbPlanes = planes.ToArray();
	}

	/// <summary>
	/// Writes a copy of the recording metadata trimmed to the selection. Unchosen stages are
	/// removed whole, and chosen stages lose their unchosen entries. Walking both lists from the
	/// end lets RemoveAt run without shifting indices still to be visited.
	/// </summary>
	private void CreateCopiesOfBackgroundStuffs()
	{
		CaptureMetadata metadata = new CaptureMetadata(_inputRecording.GetRecordingInfo());
		for (int configIndex = metadata.Segments.Count - 1; configIndex >= 0; configIndex--)
		{
			IEnumerable<StageFrame> positions = _wbPlanes
				.SelectMany(plan => plan) //превращает последовательность массивов в последовательность всех положений
				.Where(pos => pos.GetStage() == configIndex); //выбирает все конфигурации с данным индексом
			if (positions.Any())
			{
				ConfigBlock block = metadata.Segments[configIndex];
				for (int i = block.Entries.Count - 1; i >= 0; i--)
				{
					if (!positions.Any(pos => pos.GetFrame() == i))
						block.Entries.RemoveAt(i);
				}
			}
			else
				metadata.Segments.RemoveAt(configIndex);
		}
		_outputStream.WriteHeader(metadata);
	}

	/// <summary>
	/// Each resume builds a fresh worker, since OnPause disposes the previous one and clears
	/// _worker.
	/// </summary>
	protected override void OnResume()
	{
		_worker = new BackgroundWorker() { WorkerSupportsCancellation = true };
		_worker.DoWork += ResultTaskOnDoWork;
		_worker.RunWorkerCompleted += (a, b) => ResultTaskOnRunWorkerCompleted(b);
		_worker.RunWorkerAsync();
	}

	/// <summary>
	/// If the worker is busy, requests cancellation and waits up to two seconds for completion.
	/// Returns whether the worker reported cancellation, which is false when nothing was running.
	/// </summary>
	protected override bool OnPause()
	{
		bool cancelled = false;
		using (var stopSignal = new ManualResetEvent(false))
		{
			_worker.RunWorkerCompleted += (sender, e) =>
			{
				// The handler can fire after the using block has disposed the event, if the wait
				// timed out; the catch absorbs that.
				try
				{
					stopSignal.Set();
				}
				catch (ObjectDisposedException)
				{
				}
				cancelled = e.Cancelled;
			};
			if (_worker.IsBusy)
			{
				_worker.CancelAsync();
				stopSignal.WaitOne(2000);
			}
		}
		_worker.Dispose();
		_worker = null;
		return cancelled;
	}

	/// <summary>
	/// An exception becomes the ErrorMessage unless the status is already Error. A cancelled run
	/// does nothing, leaving the task able to resume. Otherwise the index is written, the output
	/// finalized, and an InProgress status set to Completed.
	/// </summary>
	private void ResultTaskOnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
	{
		if (e.Error != null)
		{
			TryInvokeSynchronized(() =>
			{
				if (Status != TaskStatus.Error)
					ErrorMessage = String.Format(EncryptedResourceLoader.GetString(382322285), e.Error.Message);
			});
		}
		else if (!e.Cancelled)
		{
			try
			{
				ProcessFrameLengthsProvider();

				FinalizeOutputFile();
			}
			catch (Exception e2)
			{
				TryInvokeSynchronized(() =>
				{
					if (Status != TaskStatus.Error)
						ErrorMessage = String.Format(EncryptedResourceLoader.GetString(382322285), e2.Message);
				});
				return;
			}
			TryInvokeSynchronized(() =>
			{
				if (Status == TaskStatus.InProgress)
					Status = TaskStatus.Completed;
			});
		}
	}

	private void ResultTaskOnDoWork(object sender, DoWorkEventArgs e)
	{
		var backgroundWorker = (BackgroundWorker)sender;
		DoWork( backgroundWorker );
		// Reports the run as cancelled whenever cancellation was requested, even if DoWork had
		// reached the end.
		e.Cancel = backgroundWorker.CancellationPending;
	}

	/// <summary>
	/// Builds the output index from the input's index using the same reverse trimming as the
	/// header. Each kept item is passed, with the range start and end, to a mapper created from its
	/// stage's frame info.
	/// </summary>
	private void ProcessFrameLengthsProvider()
	{
		ItemSet index = new ItemSet(_inputRecording.GetFrameReader());
		for (int configIndex = index.Items.Count - 1; configIndex >= 0; configIndex--)
		{
			IFrameMapper mapper = _modelFactory.Create(_inputRecording.GetRecordingInfo().GetFrameEntries().ElementAt(configIndex).GetFrameInfo());
			IEnumerable<StageFrame> positions = _wbPlanes
				.SelectMany(plan => plan) //превращает последовательность массивов в последовательность всех положений
				.Where(pos => pos.GetStage() == configIndex); //выбирает все конфигурации с данным индексом
			if (positions.Any())
			{
				BinaryContainer container = index.Items[configIndex];
				for (int i = container.Items.Count - 1; i >= 0; i--)
				{
					if (!positions.Any(pos => pos.GetFrame() == i))
						container.Items.RemoveAt(i);
					else
						mapper.DrawFrame(container.Items[i], _boundaries.GetStart(), _boundaries.GetEnd());
				}
			}
			else
				index.Items.RemoveAt(configIndex);
		}
		_outputStream.WriteIndex(index);
	}

	/// <summary>
	/// Continues after frames already written: with Start 100 and a next frame index of 30, the
	/// loop runs from 130 to End inclusive. Progress is the written count over FrameCount.
	/// </summary>
	private void DoWork(BackgroundWorker instance)
	{
		int frame = new int();
		for (frame = _boundaries.GetStart() + _outputStream.GetNextFrameIndex(); frame <= _boundaries.GetEnd(); frame++)
		{
			// Cancellation is checked once per frame, so a pause stops between whole frames.
			if (instance.CancellationPending)
				return;
			_inputRecording.IsFrameAvailable(frame);

			ProcessCurrentFrame();

			Progress = _outputStream.GetNextFrameIndex() / (double)_boundaries.FrameCount;
		}
	}

	/// <summary>
	/// Writes one output frame with a data block per plane. Each block holds the raw data, height
	/// and width of each chosen position, followed by its duration. The sensor index passed on is
	/// the position within the plane, not the stage's frame index.
	/// </summary>
	private void ProcessCurrentFrame()
	{
		_outputStream.BeginFrame();
		for (int plane = 0; plane < _wbPlanes.Length; plane++)
		{
			_outputStream.BeginFrameData(plane);
			for (int sensor = 0; sensor < _wbPlanes[plane].Length; sensor++)
			{
				StageFrame position = _wbPlanes[plane][sensor];
				int width;
				int height;
				_inputRecording.GetFrameData().GetRange(position.GetStage(), position.GetFrame(), out width, out height);
				_outputStream.WriteFrameBytes(sensor, _inputRecording.GetFrameData().GetRawData(), height, width);
				ProcessCurrentFrame(position, plane, sensor);
			}
			_outputStream.EndFrameData();
		}
		_outputStream.EndFrame();
	}

	/// <summary>
	/// Positions without a timestamp get no duration entry.
	/// </summary>
	private void ProcessCurrentFrame(StageFrame position, int plane, int count)
	{
		TimeSpan? currentTime = _inputRecording.GetFrameData().GetTimestamp(position.GetStage(), position.GetFrame());
		if (currentTime != null)
		{
			_outputStream.RecordFrameDuration(count, currentTime.Value - _offset);
		}
	}

	/// <summary>
	/// Closes the reader and both files. When the task ended in Error after the output was created,
	/// the partial output is deleted, ignoring any failure to delete.
	/// </summary>
	void IDisposable.Dispose()
	{
		if (_inputRecording != null)
		{
			_inputRecording.Dispose();
			_inputRecording = null;
		}
		if (_inputFile != null)
		{
			_inputFile.Dispose();
			_inputFile = null;
		}
		_outputStream = null;
		bool outputCreated = _outputFile != null;
		if (_outputFile != null)
		{
			_outputFile.Dispose();
			_outputFile = null;
		}
		if ( Status == TaskStatus.Error && outputCreated )
		{
			try
			{
				File.Delete( _newOutputName ?? GetDescription() );
			}
			catch { }
		}
		_newOutputName = null;
		_wbPlanes = null;
	}

	/// <summary>
	/// Acts only when a temporary name was used: closes both files, raises the finished event,
	/// waits 100 ms, then deletes the input and moves the output into its place.
	/// </summary>
	private void FinalizeOutputFile()
	{
		if (_newOutputName != null)
		{
			_inputFile.Close();
			_outputFile.Close();

			DelegateHelper.RaiseEvent(this, _finished);

			System.Threading.Thread.Sleep(100);
			File.Delete(GetName());
			File.Move(_newOutputName, GetName());
		}
	}

	/// <summary>
	/// Passes 5 and 3 seconds' worth of frames at the recording's frame rate, truncated; at 25 fps
	/// these are 125 and 75.
	/// </summary>
	protected override void DoCreateResources()
	{
		InitializeDepartureCalculator(
			(int)(5d * _inputRecording.GetRecordingInfo().FramesPerSecond),
			(int)(3d * _inputRecording.GetRecordingInfo().FramesPerSecond));
	}

	/// <summary>
	/// One array per stage that has chosen frames; built in OnStart and read by the worker thread.
	/// </summary>
	private StageFrame[][] _wbPlanes;
	/// <summary>
	/// Set only when the output would otherwise overwrite the input.
	/// </summary>
	private string _newOutputName;
	private Stream _inputFile;
	private Stream _outputFile;
	private IFrameSource _inputRecording;
	private FrameStreamWriter _outputStream;
	private BackgroundWorker _worker;
	private StageFrame[] _sensors = new StageFrame[0];
	private FrameRange _boundaries;
	/// <summary>
	/// Subtracted from every written timestamp.
	/// </summary>
	private TimeSpan _offset;
	private EventHandler _finished;
	private readonly ModelFactory _modelFactory = new ModelFactory();
}
