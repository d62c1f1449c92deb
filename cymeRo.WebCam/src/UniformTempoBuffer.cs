/*
 * Re-times captured frames so they are handed on at the same spacing as their source timestamps,
 * shifted by the largest delay seen so far. The producer calls RegisterFrame, which copies each
 * frame into a 30-slot ring under syncRoot, stamps it with a due time on the stopwatch clock and
 * pulses signal. A background thread waits until the oldest frame is due, takes it off the ring
 * and raises it outside the lock. When the ring would overflow, the queued frames are dropped and
 * the delay is measured afresh.
 */
using System;
using System.Diagnostics;
using System.Threading;
using cytaRia;
using cymeRo.Base.VideoSource;

namespace cymeRo.WebCam
{
    sealed class UniformTempoBuffer : FrameBuffer
    {
        /// <summary>
        /// Ring indices: first is the oldest queued slot and next is the slot to be written. Equal
        /// indices mean the ring is empty, so at most 29 frames are ever queued.
        /// </summary>
        private int firstFrameIndex;
        private int nextFrameIndex;
        /// <summary>
        /// Offset in seconds from a source timestamp to stopwatch time. It only grows between ring
        /// overflows.
        /// </summary>
        private double timeDelta;

        private readonly Thread thread;
        private volatile bool canceled;

        private readonly object syncRoot = new object();
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        private readonly FrameData[] frames = new FrameData[30];
        private readonly AutoResetEvent signal = new AutoResetEvent(false);

        public UniformTempoBuffer(int dataSizeInBytes, VideoResolution videoResolution,
            VideoFormat videoFormat) : base(videoResolution, videoFormat)
        {
            // Each slot's array is allocated once here and refilled in place by FillBuffer, which
            // returns the length actually written.
            for (int i = 0; i < frames.Length; i++)
                frames[i].Data = new byte[dataSizeInBytes];
            thread = new Thread(ThreadLoop) { IsBackground = true, Name = "Uniform tempo buffer" };
            thread.Start();
        }

        public override void Dispose()
        {
            if (canceled)
                return;
            canceled = true;
            thread.JoinOrAbort(500);
        }

        public override void RegisterFrame(double timeStamp, IntPtr pBuffer, int bufferLen)
        {
            var destinationTime = stopwatch.Elapsed.TotalSeconds;
            lock (syncRoot)
            {
                var newNextFrameIndex = (nextFrameIndex + 1) % frames.Length;
                // Writing here would make the ring look empty, so every queued frame is dropped,
                // only this one is kept, and the offset restarts from this frame's own delay.
                if (newNextFrameIndex == firstFrameIndex)
                {
                    firstFrameIndex = nextFrameIndex;
                    timeDelta = destinationTime - timeStamp;
                }
                else
                {
                    // Example: frames stamped 1.000 and 1.033 that arrive at 1.200 and 1.250 give
                    // offsets 0.200 and then 0.217, so their due times are 1.200 and 1.250. A
                    // frame stamped 1.066 that arrives at 1.270 keeps 0.217 and is due at 1.283,
                    // which preserves the 0.033 spacing.
                    timeDelta = Math.Max(timeDelta, destinationTime - timeStamp);
                }

                frames[nextFrameIndex].DataLength = FillBuffer(frames[nextFrameIndex].Data, pBuffer, bufferLen);
                frames[nextFrameIndex].TimeStamp = timeStamp;
                frames[nextFrameIndex].DestinationTime = (timeDelta + timeStamp).FromSecondsPrecise();
                nextFrameIndex = newNextFrameIndex;
            }

            signal.Set();
        }

        private void ThreadLoop(object obj)
        {
            while (!canceled)
            {
                int waitMs = 10;
                FrameReadyArgs args = null;
                lock (syncRoot)
                {
                    if (firstFrameIndex != nextFrameIndex)
                    {
                        ref FrameData frame = ref frames[firstFrameIndex];
                        double deltaMs = (frame.DestinationTime - stopwatch.Elapsed).TotalMilliseconds;
                        // A frame due within half a millisecond counts as due. Otherwise the
                        // thread sleeps for the truncated remaining time, so 7.9 ms waits 7 ms.
                        if (deltaMs <= 0.5)
                        {
                            var frameTimeMs = TimeStampToFrameTimeMs(frame.TimeStamp);
                            args = new FrameReadyArgs(frame.Data, frame.DataLength, videoResolution,
                                videoFormat, frameTimeMs);
                            firstFrameIndex = (firstFrameIndex + 1) % frames.Length;
                        }
                        else
                        {
                            waitMs = (int)deltaMs;
                        }
                    }
                }

                // The event is raised outside the lock so a slow handler does not block
                // RegisterFrame. The wait ends early when a new frame is registered, and lasts 10
                // ms when the ring is empty.
                if (args != null)
                    RaiseFrameReady(args);
                else
                    signal.WaitOne(waitMs);
            }
        }

        private struct FrameData
        {
            public byte[] Data;
            public int DataLength;
            public double TimeStamp;
            public TimeSpan DestinationTime;
        }
    }
}
