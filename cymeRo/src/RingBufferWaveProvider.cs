/*
 * Byte FIFO that feeds NAudio: producers call Write and NAudio pulls through IWaveProvider.Read.
 * frontIndex and backIndex are running totals of bytes written and read. Their difference is the
 * fill level, and each taken modulo the buffer length gives a position. syncObj keeps Write and
 * Read from running at the same time. backIndexLock guards the two counters, including for the
 * query methods, which do not take syncObj. Writes are stored either as plain copies or through
 * AmplifyWrite, and reads are scaled by volume.
 */
using NAudio.Wave;
using System;

internal sealed partial class RingBufferWaveProvider : IWaveProvider
{
    /// <summary>
    /// Chooses AmplifyWrite over a plain copy for every stored chunk.
    /// </summary>
    private readonly bool increaseAmplitude;
    private readonly WaveFormat waveFormat;
    /// <summary>
    /// Bytes per second: rate × bytes per sample × channels, e.g. 44100 Hz 16-bit stereo gives
    /// 176400.
    /// </summary>
    private readonly int samplesPerSecond;
    private readonly byte[] buffer;
    /// <summary>
    /// Both counters only grow; positions inside the array come from taking them modulo its length.
    /// </summary>
    private long frontIndex;
    private long backIndex;

    private readonly object syncObj = new object();
    private readonly System.Threading.ReaderWriterLockSlim backIndexLock = new System.Threading.ReaderWriterLockSlim();

    /// <summary>
    /// Volatile so the reading thread sees SetVolume from other threads without taking a lock.
    /// </summary>
    private volatile float volume = 1;

    public RingBufferWaveProvider(int rate, int depthBytes, int channelsCount, bool increaseAmplitude)
    {
        this.increaseAmplitude = increaseAmplitude;
        this.waveFormat = new WaveFormat(rate, depthBytes * 8, channelsCount);
        samplesPerSecond = rate * depthBytes * channelsCount;
        // The buffer holds five seconds of audio at the configured format.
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
        // Cast to int; Write never lets the fill level exceed the buffer length.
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
        // Seconds of audio read so far, e.g. 352800 bytes at 176400 bytes per second gives 2.0.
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
            // Count is capped by the bytes actually buffered.
            Count = Math.Min(targetSize, (int)(this.frontIndex - this.backIndex));
            Index = (int)(this.backIndex % this.buffer.Length);
            this.backIndexLock.ExitReadLock();

            // A read that crosses the array end is split in two, the second part starting at 0;
            // e.g. length 1000, index 900 and count 300 copy 100 then 200.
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

            // Any shortfall is zero-filled and targetSize is always returned, so NAudio gets a
            // full buffer with silence on underrun.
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
            // A chunk that would not fit whole is dropped silently; nothing partial is stored.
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
        // A chunk crossing the array end is written in two recursive calls. The first advances
        // frontIndex, so the second computes index 0; e.g. length 1000, index 900 and count 300
        // give 100 then 200.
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
        // Plain copy used when increaseAmplitude is off.
        System.Buffer.BlockCopy(soundBuffer, inOff, this.buffer, index, count);
    }

    // The two members below are taken from the older twin, ellaZa.WpfTools.WaveProvider
    // (CopyToReadBuffer, FillCyclicBufferBackward).

    /// <summary>
    /// Copies buffered bytes out, scaled by the volume read once per call. Volumes 0 and 1 work for
    /// any sample width; other volumes support only 8- and 16-bit samples.
    /// </summary>
    private unsafe void CheckedCopy(Int32 index, Byte[] targetBuffer, Int32 targetOffset, Int32 count)
    {
        var vol = this.volume;
        // Volume 0 yields silence and volume 1 a straight block copy, both skipping the per-sample
        // loop.
        if (vol == 0)
        {
            Array.Clear(targetBuffer, targetOffset, count);
            return;
        }
        if (vol == 1)
        {
            System.Buffer.BlockCopy(this.buffer, index, targetBuffer, targetOffset, count);
            return;
        }
        fixed (byte* pCyclicBuffer = this.buffer)
        fixed (byte* pBuffer = targetBuffer)
        {
            var pSrc = pCyclicBuffer + index;
            var pSrcEnd = pSrc + count;
            var pDst = pBuffer + targetOffset;
            switch (this.waveFormat.BitsPerSample / 8)
            {
                case 1:
                    // 8-bit PCM is unsigned and centred on 128.
                    var pSrc8 = pSrc;
                    var pDst8 = pDst;
                    // E.g. sample 200 at volume 0.5 gives (72 × 0.5) + 128 = 164.
                    while (pSrc8 < pSrcEnd)
                        *pDst8++ = (byte)(((*pSrc8++) - 128) * vol + 128);
                    break;
                case 2:
                    var pSrc16 = (short*)pSrc;
                    var pDst16 = (short*)pDst;
                    // Signed 16-bit samples are scaled and the cast truncates, e.g. 1001 at 0.5
                    // gives 500.
                    while (pSrc16 < pSrcEnd)
                        *pDst16++ = (short)((*pSrc16++) * vol);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
    }

    /// <summary>
    /// Writes whole sample frames from the chunk's last to its first, so backward playback sounds
    /// backward; the bytes inside a frame keep their order. Frame sizes other than 1, 2, 4 or 8
    /// bytes throw.
    /// </summary>
    private unsafe void AmplifyWrite(Byte[] soundBuffer, Int32 inOff, Int32 count, Int32 index)
    {
        // Bytes per sample frame across all channels, e.g. 16-bit stereo gives 4 and takes the
        // uint path.
        int frameSize = this.waveFormat.Channels * this.waveFormat.BitsPerSample / 8;
        fixed (byte* pData = soundBuffer)
        fixed (byte* pCyclicBuffer = this.buffer)
        {
            byte* pSrcFirst = pData + inOff;
            // The source pointer starts at the chunk's last whole frame and the destination at
            // index; e.g. count 8 with frameSize 4 copies source offset 4 to index, then offset 0
            // to index + 4.
            byte* pSrc = pSrcFirst + count - frameSize;
            byte* pDst = pCyclicBuffer + index;
            switch (frameSize)
            {
                case 1:
                    while (pSrc >= pSrcFirst)
                        *pDst++ = *pSrc--;
                    break;
                case 2:
                    var pSrc16 = (ushort*)pSrc;
                    var pDst16 = (ushort*)pDst;
                    while (pSrc16 >= pSrcFirst)
                        *pDst16++ = *pSrc16--;
                    break;
                case 4:
                    var pSrc32 = (uint*)pSrc;
                    var pDst32 = (uint*)pDst;
                    while (pSrc32 >= pSrcFirst)
                        *pDst32++ = *pSrc32--;
                    break;
                case 8:
                    var pSrc64 = (ulong*)pSrc;
                    var pDst64 = (ulong*)pDst;
                    while (pSrc64 >= pSrcFirst)
                        *pDst64++ = *pSrc64--;
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
