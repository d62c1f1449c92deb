/*
 * Exposes a session's audio track as an NAudio wave provider. The constructor finds the Audio
 * segment, builds a SegmentRecord from its first item and matching chunk, and derives the wave
 * format and scratch-buffer size from it. Read first drains the scratch buffer, then pulls frames
 * from the session. It copies each frame's audio chunk into the scratch buffer until the request
 * is filled or frames run out. Along the way it records, per reader index, the audio time already
 * buffered. It updates the position from the total bytes returned and raises the Buffering and
 * PositionChanged events.
 */
using System;
using NAudio.Wave;
using cytaRia;

internal sealed class TimedWaveProvider : IWaveProvider
{
	private readonly IFrameSession _depthFile;
	private readonly int _sensorIndex;
	private readonly SegmentRecord _renderer;
	private readonly byte[] _cbuffer;
	private int _cbuffered;
	private int _cbufferPosition;
	private int _lastRenderIndex = -1;
	private long _bytesRead;
	private long _bufferedBytes;
	private readonly WaveFormat _format;
	private readonly TimeSpan _duration;
	private TimeSpan _position;

	public TimedWaveProvider(IFrameSession depthFile)
	{
		this._depthFile = depthFile;
		this._sensorIndex = depthFile.GetVideoFrame().FindChunkIndex(TrackKind.Audio);
		if (this._sensorIndex < 0)
			throw new InvalidOperationException("RGB sensor required for audio track.");

		IKeyedItem channel = depthFile.GetVideoFrame().GetSegments()[this._sensorIndex].GetItems()[0];
		IByteSource source = depthFile.GetSkeletonFrames().GetTracks()[this._sensorIndex].GetChunks()[0];

		this._renderer = new SegmentRecord(channel, source);
		var format = this._renderer.GetBuilder();
		// NAudio's arguments are sample rate, bits per sample and channels, so GetRight is treated
		// as bytes per sample (for example, 2 gives 16 bits).
		this._format = new WaveFormat(format.GetTop(), format.GetRight() * 8, format.GetLeft());
		// Each frame's audio chunk is copied into this scratch buffer, so its size comes from the
		// builder's GetBottom.
		this._cbuffer = new byte[format.GetBottom()];

		// Example: 300 frames at 30 fps give a duration of 10 s.
		this._duration = TimeSpanHelper.FromSecondsPrecise(depthFile.GetFrameCount() / depthFile.GetVideoFrame().GetFramesPerSecond());
		this._audioTimestamps = new TimeSpan[depthFile.GetFrameCount()];
	}

	public WaveFormat WaveFormat
	{
		get { return this._format; }
	}

	/// <summary>
	/// Returns the duration of the audio track.
	/// </summary>
	public TimeSpan GetTotalDuration()
	{
		return this._duration;
	}

	/// <summary>
	/// Returns the current position of the audio track.
	/// </summary>
	public TimeSpan GetPosition()
	{
		return this._position;
	}

	private void _SetPosition(TimeSpan position)
	{
		this._position = position;
	}

	private EventHandler _PositionChanged;
	/// <summary>
	/// Lock-free subscription: if another thread changed the delegate between the read and the
	/// swap, CompareExchange returns that newer value and the combine is retried.
	/// </summary>
	public void AddPositionChanged(EventHandler eventHandler)
	{
		EventHandler initialValue;
		EventHandler currentValue = this._PositionChanged;
		do
		{
			initialValue = currentValue;
			var newValue = (EventHandler)Delegate.Combine(initialValue, eventHandler);
			currentValue = System.Threading.Interlocked.CompareExchange(ref this._PositionChanged, newValue, initialValue);
		} while (currentValue != initialValue);
	}

	public void RemovePositionChanged(EventHandler eventHandler)
	{
		EventHandler initialValue;
		EventHandler currentValue = this._PositionChanged;
		do
		{
			initialValue = currentValue;
			var newValue = (EventHandler)Delegate.Remove(initialValue, eventHandler);
			currentValue = System.Threading.Interlocked.CompareExchange(ref this._PositionChanged, newValue, initialValue);
		} while (currentValue != initialValue);
	}

	public int GetSampleCount()
	{
		return this._depthFile.GetReader().GetLength();
	}

	private EventHandler _Buffering = null;
	public void AddBuffering(EventHandler eventHandler)
	{
		EventHandler initialValue;
		EventHandler currentValue = this._Buffering;
		do
		{
			initialValue = currentValue;
			var newValue = (EventHandler)Delegate.Combine(initialValue, eventHandler);
			currentValue = System.Threading.Interlocked.CompareExchange(ref this._Buffering, newValue, initialValue);
		} while (currentValue != initialValue);
	}

	public void RemoveBuffering(EventHandler eventHandler)
	{
		EventHandler initialValue;
		EventHandler currentValue = this._Buffering;
		do
		{
			initialValue = currentValue;
			var newValue = (EventHandler)Delegate.Remove(initialValue, eventHandler);
			currentValue = System.Threading.Interlocked.CompareExchange(ref this._Buffering, newValue, initialValue);
		} while (currentValue != initialValue);
	}

	private readonly TimeSpan[] _audioTimestamps;
	public TimeSpan[] GetSegmentDurations()
	{
		return this._audioTimestamps;
	}

	/// <summary>
	/// Reads a certain number of samples and returns the amount of data that was actually read
	/// </summary>
	public int Read(byte[] buffer, int offset, int count)
	{
		var basket = this._BufferAudio(buffer, offset, count);
		// Frames keep being pulled while the request is short and the session can still advance.
		while (basket < count && this._depthFile.TryReadNextFrame())
		{
			// Buffering fires for every frame pulled, including frames that are not valid.
			this._Buffering?.Invoke(this, EventArgs.Empty);
			var frame = this._depthFile.GetReader();
			if (frame.IsValid())
			{
				// The span comes from the bytes buffered before this frame, so it marks the audio
				// time at which this frame's data begins.
				var span = this._GetSpan(this._bufferedBytes);
				// Every reader index after the last one filled, up to and including the current
				// one, gets this span, which leaves no gaps between frames.
				for (var i = this._lastRenderIndex + 1; i <= frame.GetLength(); i++)
					this.GetSegmentDurations()[i] = span;
				this._lastRenderIndex = frame.GetLength();
				int sensorChannelNo;
				int offsetInSensorData;
				frame.Locate(this._sensorIndex, 0, out sensorChannelNo, out offsetInSensorData);
				// The chunk size both sets how much of the scratch buffer is readable and adds to
				// the running total of buffered bytes.
				this._bufferedBytes += this._cbuffered = this._renderer.CopyChunk(frame.GetBytes(), offsetInSensorData, sensorChannelNo, this._cbuffer);
				this._cbufferPosition = 0;
				basket += this._BufferAudio(buffer, offset + basket, count - basket);
			}
		}
		// When nothing was read, the position and PositionChanged stay untouched.
		if (basket <= 0) return basket;
		this._bytesRead += basket;
		this._SetPosition(this._GetSpan(this._bytesRead));
		this._PositionChanged?.Invoke(this, EventArgs.Empty);
		return basket;
	}

	private int _BufferAudio(byte[] destination, int destinationIndex, int count)
	{
		// A request count of zero or an exhausted scratch buffer yields zero, and nothing is
		// copied.
		var ac = Math.Min(this._cbuffered - this._cbufferPosition, count);
		if (ac <= 0) return ac;
		Buffer.BlockCopy(this._cbuffer, this._cbufferPosition, destination, destinationIndex, ac);
		this._cbufferPosition += ac;
		return ac;
	}

	private TimeSpan _GetSpan(long byteOffset)
	{
		var format = this._renderer.GetBuilder();
		var invertedRate = 1.0 / format.GetTop();
		// Integer division keeps only whole sample frames. Example: 16-bit stereo at 48000 Hz uses
		// 4 bytes per frame, so 192000 bytes give 48000 frames, which is 1 s.
		var result = TimeSpanHelper.FromSecondsPrecise((((byteOffset / (format.GetRight() * format.GetLeft()))) * invertedRate));
		return result;
	}
}
