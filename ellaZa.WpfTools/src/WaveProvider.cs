/*
 * Acts as an NAudio IWaveProvider backed by a ring buffer that holds five seconds of PCM: the
 * caller pushes portions with AddDataPortion and the output device pulls them with Read.
 * writePosition and readPosition count all bytes ever written and read, so their difference is the
 * data waiting, and each one modulo the buffer length gives its ring offset. syncRoot keeps a read
 * and a write from overlapping, while positionsLock lets the statistics getters read the counters
 * without waiting on syncRoot.
 */
namespace ellaZa.WpfTools
{
    using System;
    using System.Threading;

    using NAudio.Wave;

    internal class WaveProvider : IWaveProvider
    {
        private const int INNER_BUFFER_LEN_IN_SEC = 5;

        private readonly object syncRoot = new object();
        private readonly bool reverse;
        private readonly WaveFormat waveFormat;
        private readonly ReaderWriterLockSlim positionsLock = new ReaderWriterLockSlim();
        private readonly int rateInBytesPerSecond;
        private readonly byte[] cyclicBuffer;

        private volatile float volume = 1.0f;
        /// <summary>
        /// Both counters only grow. Read never passes write, and write never runs more than the
        /// ring length ahead of read, as AddDataPortion enforces.
        /// </summary>
        private long writePosition = 0;
        private long readPosition = 0;

        public WaveProvider(
            int frequencyHz,
            int bytesPerChannel,
            int channels,
            bool reverse)
        {
            this.reverse = reverse;
            waveFormat = new WaveFormat(frequencyHz, bytesPerChannel * 8, channels);
            rateInBytesPerSecond = frequencyHz * bytesPerChannel * channels;
            // For 44100 Hz, 2 bytes and 2 channels the rate is 176400 bytes/s, which gives a ring
            // of 882000 bytes.
            cyclicBuffer = new byte[RateInBytesPerSecond * INNER_BUFFER_LEN_IN_SEC];
        }

        public WaveFormat WaveFormat
        {
            get { return waveFormat; }
        }

        public float Volume
        {
            set { volume = value; }
            get { return volume; }
        }

        public int RateInBytesPerSecond
        {
            get { return rateInBytesPerSecond; }
        }

        public int MaxBufferSizeInBytes
        {
            get { return cyclicBuffer.Length; }
        }

        public int UsedBufferSizeInBytes
        {
            get
            {
                positionsLock.EnterReadLock();
                int res = (int)(writePosition - readPosition);
                positionsLock.ExitReadLock();
                return res;
            }
        }

        public long TotalReadInBytes
        {
            get
            {
                positionsLock.EnterReadLock();
                var res = readPosition;
                positionsLock.ExitReadLock();
                return res;
            }
        }

        public double TotalReadInSeconds
        {
            get
            {
                positionsLock.EnterReadLock();
                var res = (double)readPosition / RateInBytesPerSecond;
                positionsLock.ExitReadLock();
                return res;
            }
        }

        /// <summary>
        /// Copies up to count buffered bytes, scaled by volume, and always returns count. When less
        /// is buffered, the rest of buffer is zero-filled.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            lock (syncRoot)
            {
                positionsLock.EnterReadLock();
                // For example, count 4000 with 5000 bytes waiting reads 4000; with 1500 waiting it
                // reads 1500, followed by 2500 zero bytes.
                var bytesForRead = Math.Min(count, (int)(writePosition - readPosition));
                var readOffset = (int)(readPosition % cyclicBuffer.Length);
                positionsLock.ExitReadLock();
                var cyclicBufferBytesLeft = cyclicBuffer.Length - readOffset;
                // A read that crosses the ring's end is split in two. With an 882000-byte ring and
                // readOffset 881000, a 4000-byte read takes 1000 bytes from the end, then 3000
                // from index 0.
                if (cyclicBufferBytesLeft >= bytesForRead)
                {
                    CopyToReadBuffer(readOffset, buffer, offset, bytesForRead);
                }
                else
                {
                    CopyToReadBuffer(readOffset, buffer, offset, cyclicBufferBytesLeft);
                    CopyToReadBuffer(0, buffer, offset + cyclicBufferBytesLeft, bytesForRead - cyclicBufferBytesLeft);
                }
                positionsLock.EnterWriteLock();
                readPosition += bytesForRead;
                positionsLock.ExitWriteLock();
                if ((count - bytesForRead) > 0)
                {
                    Array.Clear(buffer, offset + bytesForRead, count - bytesForRead);
                }
            }
            return count;
        }

        /// <summary>
        /// Volume is read once per call, so a change during a copy takes effect on the next call.
        /// At 0 the target is cleared and at 1 the bytes are copied as they are, without looking at
        /// the sample size.
        /// </summary>
        private unsafe void CopyToReadBuffer(int srcOffset, byte[] buffer, int destOffset, int count)
        {
            var vol = volume;
            if (vol == 0)
            {
                Array.Clear(buffer, destOffset, count);
                return;
            }
            if (vol == 1)
            {
                Buffer.BlockCopy(cyclicBuffer, srcOffset, buffer, destOffset, count);
                return;
            }
            // Scaling handles only 8- and 16-bit samples; other sizes throw NotSupportedException
            // when the volume is neither 0 nor 1.
            var bytesPerSample = waveFormat.BitsPerSample / 8;
            fixed (byte* pCyclicBuffer = cyclicBuffer)
            {
                fixed (byte* pBuffer = buffer)
                {
                    var pSrc = pCyclicBuffer + srcOffset;
                    var pSrcEnd = pSrc + count;
                    var pDst = pBuffer + destOffset;
                    switch (bytesPerSample)
                    {
                        case 1:
                            // 8-bit PCM is unsigned and centred on 128
                            var pSrc8 = (byte*)pSrc;
                            var pDst8 = (byte*)pDst;
                            while (pSrc8 < pSrcEnd)
                            {
                                *pDst8++ = (byte)(((*pSrc8++) - 128) * vol + 128);
                            }
                            break;
                        case 2:
                            var pSrc16 = (short*)pSrc;
                            var pDst16 = (short*)pDst;
                            while (pSrc16 < pSrcEnd)
                            {
                                *pDst16++ = (short)((*pSrc16++) * vol);
                            }
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                }
            }
        }

        /// <summary>
        /// A portion is taken only if it fits in the free space of the ring; otherwise the whole
        /// portion is dropped without notice and nothing is written.
        /// </summary>
        public void AddDataPortion(byte[] data, int offset, int count)
        {
            lock (syncRoot)
            {
                positionsLock.EnterReadLock();
                // For example, with an 882000-byte ring and 880000 bytes waiting, a 4000-byte
                // portion is dropped and a 2000-byte one is kept.
                var overflow = writePosition + count - readPosition > cyclicBuffer.Length;
                positionsLock.ExitReadLock();
                if (overflow)
                {
                    return;
                }
                FillCyclicBuffer(data, offset, count);
            }
        }

        /// <summary>
        /// Writes at writePosition's ring offset and then advances writePosition. A portion that
        /// crosses the ring's end is split into two recursive calls, and each advances
        /// writePosition for its own part, so the second starts at offset 0.
        /// </summary>
        private void FillCyclicBuffer(byte[] data, int offset, int count)
        {
            positionsLock.EnterReadLock();
            var dstOffset = (int)(writePosition % cyclicBuffer.Length);
            positionsLock.ExitReadLock();
            var cyclicBufferBytesLeft = cyclicBuffer.Length - dstOffset;
            if (cyclicBufferBytesLeft < count)
            {
                // Reversed, the portion's tail is played first, so its last cyclicBufferBytesLeft
                // bytes go to the end of the ring and its head wraps to the start.
                if (reverse)
                {
                    FillCyclicBuffer(data, offset + count - cyclicBufferBytesLeft, cyclicBufferBytesLeft);
                    FillCyclicBuffer(data, offset, count - cyclicBufferBytesLeft);
                }
                else
                {
                    FillCyclicBuffer(data, offset, cyclicBufferBytesLeft);
                    FillCyclicBuffer(data, offset + cyclicBufferBytesLeft, count - cyclicBufferBytesLeft);
                }
            }
            else
            {
                if (reverse)
                {
                    FillCyclicBufferBackward(data, offset, count, dstOffset);
                }
                else
                {
                    FillCyclicBufferForward(data, offset, count, dstOffset);
                }
                positionsLock.EnterWriteLock();
                writePosition += count;
                positionsLock.ExitWriteLock();
            }
        }

        private void FillCyclicBufferForward(byte[] data, int offset, int count, int dstOffset)
        {
            Buffer.BlockCopy(data, offset, cyclicBuffer, dstOffset, count);
        }

        /// <summary>
        /// Copies whole frames from last to first, so the frame order is reversed while the bytes
        /// inside each frame keep their order; for example, frames A, B, C are stored as C, B, A.
        /// </summary>
        private unsafe void FillCyclicBufferBackward(byte[] data, int offset, int count, int dstOffset)
        {
            // 16-bit stereo gives 4 bytes, so each uint copy moves one frame. Only frame sizes 1,
            // 2, 4 and 8 are handled, and others throw NotSupportedException.
            int frameSize = waveFormat.Channels * waveFormat.BitsPerSample / 8;
            fixed (byte* pData = data)
            {
                fixed (byte* pCyclicBuffer = cyclicBuffer)
                {
                    byte* pSrcLast = pData + offset;
                    // pSrc starts at the last frame and walks back to pSrcLast, the portion's
                    // first byte, while pDst walks forward.
                    byte* pSrc = pSrcLast + count - frameSize;
                    byte* pDst = pCyclicBuffer + dstOffset;
                    switch (frameSize)
                    {
                        case 1:
                            while (pSrc >= pSrcLast)
                            {
                                *pDst++ = *pSrc--;
                            }
                            break;
                        case 2:
                            var pSrc16 = (ushort*)pSrc;
                            var pDst16 = (ushort*)pDst;
                            while (pSrc16 >= pSrcLast)
                            {
                                *pDst16++ = *pSrc16--;
                            }
                            break;
                        case 4:
                            var pSrc32 = (uint*)pSrc;
                            var pDst32 = (uint*)pDst;
                            while (pSrc32 >= pSrcLast)
                            {
                                *pDst32++ = *pSrc32--;
                            }
                            break;
                        case 8:
                            var pSrc64 = (ulong*)pSrc;
                            var pDst64 = (ulong*)pDst;
                            while (pSrc64 >= pSrcLast)
                            {
                                *pDst64++ = *pSrc64--;
                            }
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                }
            }
        }
    }
}
