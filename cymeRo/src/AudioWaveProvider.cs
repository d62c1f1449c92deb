/*
 * Plays back the sound track of a frame source as PCM bytes for NAudio, decoding one audio chunk
 * each time a frame becomes ready. The constructor finds the sound stream, wraps its description
 * and raw data in a ChunkBuffer, and takes the wave format and output buffer size from it. Read
 * first hands out leftover bytes, then decodes more while the source is open. The byte counters
 * are turned into playback time, which drives CurrentPosition and fills the frame-position table.
 */
using System;
using System.Threading;
using cytaRia;
using NAudio.Wave;

internal sealed class AudioWaveProvider : IWaveProvider
{
	private readonly IFrameSource _source;
	private readonly int _audioTrack;
	private readonly ChunkBuffer _seeker;
	private readonly byte[] _outputBuffer;
	private int _outputReady;
	private int _outputRead;
	private long _totalBytesDecoded;
	private long _totalBytesRead;
	private readonly WaveFormat _waveFormat;
	private readonly TimeSpan _totalTime;
	private TimeSpan _currentPosition;
	private EventHandler _currentPositionChanged;
	private EventHandler _frameRequested;
	private readonly TimeSpan[] _framePositions;
	private int _lastDecodedFrame = -1;

	public AudioWaveProvider(IFrameSource source)
	{
		_source = source;
		// A negative index means there is no Sound stream, so construction fails rather than
		// building a silent provider.
		_audioTrack = FrameExtensions.FindStreamIndex(source.GetRecordingInfo(), SensorType.Sound);
		if (_audioTrack < 0)
			throw new InvalidOperationException("This file doesn't have an audio track.");
		ISensorCodeProvider trackDescription = source.GetRecordingInfo().GetFrameEntries()[_audioTrack].GetFrameList()[0];
		IRawDataProvider trackData = source.GetFrameReader().GetFrameList()[_audioTrack].GetChildren()[0];
		_seeker = new ChunkBuffer(trackDescription, trackData);
		IResolutionInfo info = _seeker.GetBuffer();
		// NAudio takes sample rate, bits per sample and channels in that order. So GetMinHeight
		// acts as the rate, GetMaxWidth as bytes per sample and GetMinWidth as the channel count,
		// and CalculateTime uses the same mapping.
		_waveFormat = new WaveFormat(info.GetMinHeight(), info.GetMaxWidth() * 8, info.GetMinWidth());
		_outputBuffer = new byte[info.GetMaxHeight()];
		_totalTime = TimeSpanHelper.FromSecondsPrecise(source.FrameCount / source.GetRecordingInfo().FramesPerSecond);
		_framePositions = new TimeSpan[source.FrameCount];
	}

	/// <summary>
	/// Gets the WaveFormat of this provider.
	/// </summary>
	public WaveFormat WaveFormat => _waveFormat;

	public TimeSpan GetFrameDuration()
	{
		return _totalTime;
	}

	/// <summary>
	/// Gets the current position in the stream
	/// </summary>
	public TimeSpan CurrentPosition
	{
		get
		{
			return _currentPosition;
		}
		private set
		{
			_currentPosition = value;
		}
	}

	/// <summary>
	/// The compare-exchange stores the combined delegate only if the field still holds the value
	/// that was read; otherwise it retries, so concurrent add and remove calls don't lose each
	/// other. The other add/remove pairs use the same loop.
	/// </summary>
	public void AddPositionChanged(EventHandler handler)
	{
		var handlers = _currentPositionChanged;
		EventHandler original;
		do
		{
			original = handlers;
			var newHandlers = (EventHandler)Delegate.Combine(original, handler);
			handlers = Interlocked.CompareExchange(ref _currentPositionChanged, newHandlers, original);
		}
		while (handlers != original);
	}

	public void RemovePositionChanged(EventHandler handler)
	{
		var handlers = _currentPositionChanged;
		EventHandler original;
		do
		{
			original = handlers;
			var newHandlers = (EventHandler)Delegate.Remove(original, handler);
			handlers = Interlocked.CompareExchange(ref _currentPositionChanged, newHandlers, original);
		}
		while (handlers != original);
	}

	public int GetLastFrameIndex()
	{
		return _source.GetFrameData().GetSampleCount();
	}

	public void AddFrameRequested(EventHandler handler)
	{
		var handlers = _frameRequested;
		EventHandler original;
		do
		{
			original = handlers;
			var newHandlers = (EventHandler)Delegate.Combine(original, handler);
			handlers = Interlocked.CompareExchange(ref _frameRequested, newHandlers, original);
		}
		while (handlers != original);
	}

	public void RemoveFrameRequested(EventHandler handler)
	{
		var handlers = _frameRequested;
		EventHandler original;
		do
		{
			original = handlers;
			var newHandlers = (EventHandler)Delegate.Remove(original, handler);
			handlers = Interlocked.CompareExchange(ref _frameRequested, newHandlers, original);
		}
		while (handlers != original);
	}

	public TimeSpan[] GetFramePositions()
	{
		return _framePositions;
	}

	public int Read(byte[] buffer, int offset, int count)
	{
		int remaining = CopyToOutput(buffer, offset, count);
		// If the source closes, the loop stops early and Read can return fewer bytes than count.
		while (remaining < count && _source.IsOpen())
		{
			_frameRequested?.Invoke(this, EventArgs.Empty);
			// decode another frame
			var reader = _source.GetFrameData();
			if (reader.IsReady())
			{
				var decodedTime = CalculateTime(_totalBytesDecoded);
				// Each frame index after the last one stamped, up to the current sample count,
				// gets the time of the audio decoded before this chunk.
				for (int frame = _lastDecodedFrame + 1; frame <= reader.GetSampleCount(); frame++)
				{
					GetFramePositions()[frame] = decodedTime;
				}
				_lastDecodedFrame = reader.GetSampleCount();
				int startIndex;
				int endIndex;
				reader.GetRange(_audioTrack, 0, out startIndex, out endIndex);
				// Decode overwrites the output buffer, and nothing is lost because the loop runs
				// only after CopyToOutput has emptied it.
				_totalBytesDecoded += _outputReady = _seeker.Decode(reader.GetRawData(), endIndex, startIndex, _outputBuffer);
				_outputRead = 0;
				remaining += CopyToOutput(buffer, offset + remaining, count - remaining);
			}
		}
		if (remaining > 0)
		{
			_totalBytesRead += remaining;
			CurrentPosition = CalculateTime(_totalBytesRead);
			_currentPositionChanged?.Invoke(this, EventArgs.Empty);
		}
		return remaining;
	}

	private int CopyToOutput(byte[] buffer, int offset, int count)
	{
		int remaining = Math.Min(_outputReady - _outputRead, count);
		if (remaining > 0)
		{
			Buffer.BlockCopy(_outputBuffer, _outputRead, buffer, offset, remaining);
			_outputRead += remaining;
		}
		return remaining;
	}

	private TimeSpan CalculateTime(long bytesRead)
	{
		IResolutionInfo info = _seeker.GetBuffer();
		double sampleDuration = 1d / info.GetMinHeight();
		// Long division by bytes per sample times channels drops partial sample frames. At 44100
		// Hz, 16-bit stereo, 176400 bytes give 44100 frames, which is 1 second.
		return TimeSpanHelper.FromSecondsPrecise(bytesRead / (info.GetMaxWidth() * info.GetMinWidth()) * sampleDuration);
	}
}
