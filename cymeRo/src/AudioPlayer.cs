using System;

using NAudio.Wave;
using zensaNix;

/// <summary>
/// WaveOut based PCM audio device output
/// </summary>
internal sealed class AudioPlayer
    : IAudioSource, IDisposable
{
    private readonly RingBufferWaveProvider pcmBuffer;
    private readonly DispatcherThread threadpool;
    private readonly WaveOutEvent waveOut;

    /// <summary>
    /// Initializes new instance of the <see cref="AudioPlayer" /> class with the specified
    /// device identifier and dispatch queue.
    /// </summary>
    /// <param name="deviceIndex">Audio output device identifier.</param>
    /// <param name="pcmBuffer">Buffer, which stores PCM audio samples to play.</param>
    /// <param name="threadpool">Dispatch queue, which will invoke all operations with
    /// audio player.</param>
    internal AudioPlayer(
        int deviceIndex, RingBufferWaveProvider pcmBuffer, DispatcherThread threadpool)
    {
        this.pcmBuffer = pcmBuffer;
        this.threadpool = threadpool;

        this.waveOut = this.InitWaveOut(deviceIndex);
    }

    /// <summary>
    /// Runs synchronously through the dispatch queue, so the device is created and initialized on
    /// the queue's thread before the constructor returns.
    /// </summary>
    private WaveOutEvent InitWaveOut(int outputDeviceIndex)
    {
        WaveOutEvent output = null;
        // The local is captured by the lambda; the returned value is only set if Invoke has run the
        // delegate before returning.
        this.threadpool.Invoke(() =>
        {
            output = new WaveOutEvent()
            {
                DesiredLatency = 100,
                DeviceNumber = outputDeviceIndex
            };
            // Binding the device to the ring buffer here means playback always pulls from the same
            // buffer that WriteSamples fills.
            output.Init(this.pcmBuffer);
        });
        return output;
    }

    /// <summary>
    /// Gets the current playback volume of the buffer.
    /// </summary>
    public double GetPosition()
    {
        return this.pcmBuffer.GetVolume();
    }

    /// <summary>
    /// Sets the playback volume, clamped to the range of 0.0 (nothing) to 1.0 (max).
    /// </summary>
    public void SetPosition(double value)
    {
        // Clamps out-of-range input, so -0.5 becomes 0.0 and 1.7 becomes 1.0 before narrowing to
        // float.
        value = Math.Min(1d, Math.Max(0d, value));
        this.pcmBuffer.SetVolume((float)value);
    }

    /// <summary>
    /// Queues the specified audio samples for playback.
    /// </summary>
    /// <param name="buffer">Buffer, storing audio samples to load.</param>
    /// <param name="offset">Offset, at where the valid audio data starts in given
    /// <paramref name="buffer" />.</param>
    /// <param name="count">Number of valid bytes starting at the specified
    /// <paramref name="buffer" /> position and <paramref name="offset" />.</param>
    public void WriteSamples(byte[] buffer, int offset, int count)
    {
        this.pcmBuffer.Write(buffer, offset, count);
    }

    /// <summary>
    /// Starts the playback. The request is being posted to the dispatch queue.
    /// </summary>
    public void Finish()
    {
        // Playback starts on the queue's thread, the same thread that created the device.
        this.threadpool.Invoke(() => this.waveOut.Play());
    }

    /// <summary>
    /// Releases the resources associated with this object. The request is being posted to
    /// the dispatch queue.
    /// </summary>
    public void Dispose()
    {
        // Disposal goes through the same queue, so it is ordered after any Play or position query
        // posted earlier.
        this.threadpool.Invoke(() => this.waveOut.Dispose());
    }

    public int GetBitsPerSample()
    {
        return this.pcmBuffer.GetBufferLength();
    }

    public double GetDuration()
    {
        // Ratio of buffer length to capacity; for example a length of 4800 with a capacity of 9600
        // gives 0.5.
        return (double)this.pcmBuffer.GetBufferLength() / this.pcmBuffer.GetCapacity();
    }

    public int GetSampleRate()
    {
        return this.pcmBuffer.GetBufferedBytes();
    }

    public double GetVolume()
    {
        // Fill level as a fraction of capacity; with 2400 of 9600 bytes buffered this returns
        // 0.25.
        return (double)this.pcmBuffer.GetBufferedBytes() / this.pcmBuffer.GetCapacity();
    }

    /// <summary>
    /// Gets the desired latency of the output device in seconds.
    /// </summary>
    public double GetPitch()
    {
        // DesiredLatency is 100 ms from InitWaveOut, so this returns 0.1.
        return this.waveOut.DesiredLatency / 1000d;
    }

    public int GetChannels()
    {
        return this.pcmBuffer.GetCapacity();
    }

    /// <summary>
    /// Gets the current position of the output device, queried on the dispatch queue.
    /// </summary>
    public long GetLength()
    {
        long position = 0;
        // The device position is read on the queue's thread; zero is returned if the delegate does
        // not run.
        this.threadpool.Invoke(() => position = this.waveOut.GetPosition());
        return (position);
    }

    public double GetTimeOffset()
    {
        // Device byte position divided by buffer capacity, so 19200 bytes against a capacity of
        // 9600 gives 2.0.
        return (double)this.GetLength() / this.GetChannels();
    }

    public long GetBytePosition()
    {
        return this.pcmBuffer.GetReadPosition();
    }

    public double GetLatency()
    {
        return this.pcmBuffer.GetReadRatio();
    }
}
