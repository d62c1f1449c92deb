using NAudio.Wave;
using System;

internal sealed partial class RingBufferWaveProvider : IWaveProvider
{
    private readonly bool increaseAmplitude;
    private readonly WaveFormat waveFormat;
    /// <summary>
    /// Holds bytes per second, e.g. 48000 Hz × 2 bytes × 2 channels = 192000; the buffer holds five
    /// times that.
    /// </summary>
    private readonly int samplesPerSecond;
    private readonly byte[] buffer;
    /// <summary>
    /// Both indices only grow; a position is index % buffer.Length and front minus back is the
    /// buffered byte count.
    /// </summary>
    private long frontIndex;
    private long backIndex;

    private readonly object syncObj = new object();
    /// <summary>
    /// Guards index reads made outside syncObj; syncObj alone serializes reads against writes.
    /// </summary>
    private readonly System.Threading.ReaderWriterLockSlim backIndexLock = new System.Threading.ReaderWriterLockSlim();

    private volatile float volume = 1;

    public RingBufferWaveProvider(int rate, int depthBytes, int channelsCount, bool increaseAmplitude)
    {
        this.increaseAmplitude = increaseAmplitude;
        this.waveFormat = new WaveFormat(rate, depthBytes * 8, channelsCount);
        samplesPerSecond = rate * depthBytes * channelsCount;
        buffer = new byte[GetCapacity() * 5];
    }

    public WaveFormat WaveFormat
    {
        get
        {
            return waveFormat;
        }
    }

    public float GetVolume()
    {
        return volume;
    }
    public void SetVolume(float value)
    {
        volume = value;
    }
    public int GetCapacity()
    {
        return samplesPerSecond;
    }
    public int GetBufferLength()
    {
        return buffer.Length;
    }
    public int GetBufferedBytes()
    {
        this.backIndexLock.EnterReadLock();
        var Result = (int)(this.frontIndex - this.backIndex);
        this.backIndexLock.ExitReadLock();

        return Result;
    }
    public long GetReadPosition()
    {
        this.backIndexLock.EnterReadLock();
        long Result = this.backIndex;
        this.backIndexLock.ExitReadLock();
        return Result;
    }
    public double GetReadRatio()
    {
        this.backIndexLock.EnterReadLock();
        // Seconds read so far, since capacity is one second of bytes.
        double Result = this.backIndex / (double)GetCapacity();
        this.backIndexLock.ExitReadLock();
        return Result;
    }

    public int ReadFromBuffer(Byte[] targetBuffer, int targetOffset, int targetSize)
    {
        int Temp1, Count, Index;
        lock (this.syncObj)
        {
            this.backIndexLock.EnterReadLock();
            // Copies at most what is buffered, in two parts when the data wraps past the end.
            Count = Math.Min(targetSize, (int)(this.frontIndex - this.backIndex));
            Index = (int)(this.backIndex % this.buffer.Length);
            this.backIndexLock.ExitReadLock();

            Temp1 = this.buffer.Length - Index;
            if (Temp1 >= Count)
            {
                this.CheckedCopy(Index, targetBuffer, targetOffset, Count);
            }
            else
            {
                this.CheckedCopy(Index, targetBuffer, targetOffset, Temp1);
                this.CheckedCopy(0, targetBuffer, targetOffset + Temp1, Count - Temp1);
            }

            this.backIndexLock.EnterWriteLock();
            this.backIndex += Count;
            this.backIndexLock.ExitWriteLock();

            // The unfilled tail is zeroed and targetSize always returned, so an underrun plays
            // silence instead of ending playback.
            if (targetSize - Count > 0) Array.Clear(targetBuffer, targetOffset + Count, targetSize - Count);
        }
        return targetSize;
    }
    int IWaveProvider.Read(Byte[] targetBuffer, int targetOffset, int targetSize)
    {
        return ReadFromBuffer(targetBuffer, targetOffset, targetSize);
    }

    public void Write(Byte[] soundBuffer, Int32 offset, Int32 count)
    {
        lock (this.syncObj)
        {
            this.backIndexLock.EnterReadLock();
            // A chunk that would overflow the buffer is dropped whole; nothing partial is written.
            Boolean Result = this.frontIndex + count - this.backIndex > this.buffer.Length;
            this.backIndexLock.ExitReadLock();

            if (Result)
                return;
            this.WriteToBuffer(soundBuffer, offset, count);
        }
    }
    private void WriteToBuffer(Byte[] soundBuffer, Int32 inOff, Int32 count)
    {
        this.backIndexLock.EnterReadLock();
        int Index = (int)(this.frontIndex % this.buffer.Length);
        this.backIndexLock.ExitReadLock();

        int Temp1 = this.buffer.Length - Index;
        // A write crossing the end is split at the wrap, and each part advances frontIndex
        // separately.
        if (Temp1 < count)
        {
            this.WriteToBuffer(soundBuffer, inOff, Temp1);
            this.WriteToBuffer(soundBuffer, inOff + Temp1, count - Temp1);
            return;
        }

        if (increaseAmplitude) this.AmplifyWrite(soundBuffer, inOff, count, Index);
        else this.CheckedCopy(soundBuffer, inOff, count, Index);
        
        this.backIndexLock.EnterWriteLock();
        this.frontIndex += count;
        this.backIndexLock.ExitWriteLock();
    }
    private void CheckedCopy(Byte[] soundBuffer, Int32 inOff, Int32 count, Int32 index)
    {
        System.Buffer.BlockCopy(soundBuffer, inOff, this.buffer, index, count);
    }
}
