using System;
using System.Threading;

namespace cymeRo.VideoStream
{
    // This class provides small thread-safe buffer suitable for storing a limited number of video frames.
    internal sealed class ThreadSafeFrameBuffer : IDisposable
    {
        // Multiplier to calculate percents
        private const double PERCENT_FACTOR = 100.0;

        // index of first free frame
        volatile int firstFreeIndex = 0;

        // nr of frames in frame buffer
        private readonly int sizeInFrames;

        // size of each frame
        private readonly int frameSizeInBytes;

        // array of videoFrames in the buffer
        private readonly VideoFrame[] frames;

        /// <summary>
        /// Guards the ring indices and frames; statistics use a separate lock so reading them never
        /// waits on frame copies.
        /// </summary>
        private readonly object sync = new object();

        // event is used to notify consumer thread that there is new data available for reading
        public readonly AutoResetEvent ChangedEvent = new AutoResetEvent(false);

        // flag indicating disposed state of instance
        volatile bool isDisposed = false;

        // current index of frame to peek
        volatile int currentIndex = -1;

        // index of first frame currently occupied by data
        volatile int firstOccupiedIndex = -1;

        // constructor
        public ThreadSafeFrameBuffer(int sizeInFrames, int frameSizeInBytes)
        {
            // Both sizes must be positive because every slot is allocated up front at the full
            // frame size.
            if (sizeInFrames < 1)
            {
                throw new ArgumentOutOfRangeException("sizeInFrames");
            }
            if (frameSizeInBytes < 1)
            {
                throw new ArgumentOutOfRangeException("frameSizeInBytes");
            }

            this.sizeInFrames = sizeInFrames;
            this.frameSizeInBytes = frameSizeInBytes;

            // initialize buffer

            try
            {
                lock (sync)
                {
                    frames = new VideoFrame[sizeInFrames];
                    for (int i = 0; i < frames.Length; i++)
                    {
                        frames[i] = new VideoFrame(frameSizeInBytes);
                    }
                }
            }
            catch (Exception)
            {
                // Frees any slots already allocated when a later allocation throws, then rethrows
                // the original error.
                Dispose();
                throw;
            }
        }

        // Put frame into buffer
        public bool Put(byte[] frame, int size)
        {
            if (frame == null)
            {
                throw new ArgumentNullException("frame");
            }

            lock (sync)
            {
                // The ring is full when the free index has caught up with the oldest occupied
                // slot; the frame is then refused rather than overwriting unread data.
                if ((isDisposed) || (firstFreeIndex == firstOccupiedIndex))
                {
                    return false;
                }

                // Throws if size exceeds the slot's capacity or the array length, leaving indices
                // and statistics unchanged.
                frames[firstFreeIndex].FillFrom(frame, size);

                // adjust statistics
                TotalDataAmountInBytes += size;

                // -1 means empty, so the first stored frame becomes the oldest occupied one.
                if (firstOccupiedIndex == -1)
                {
                    firstOccupiedIndex = firstFreeIndex;
                }
                // Wraps around, e.g. with 4 slots index 3 is followed by 0.
                if (++firstFreeIndex == frames.Length)
                {
                    firstFreeIndex = 0;
                }
            }

            // notify thread which is waiting for a new data about it
            ChangedEvent.Set();
            return true;
        }

        // Put frame into buffer
        public bool Put(VideoFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException("frame");
            }

            lock (sync)
            {
                if ((isDisposed) || (firstFreeIndex == firstOccupiedIndex))
                {
                    return false;
                }

                // CopyTo throws when the incoming frame is larger than a slot.
                frame.CopyTo(frames[firstFreeIndex]);

                TotalDataAmountInBytes += frame.ActualSizeInBytes;

                if (firstOccupiedIndex == -1)
                {
                    firstOccupiedIndex = firstFreeIndex;
                }
                if (++firstFreeIndex == frames.Length)
                {
                    firstFreeIndex = 0;
                }
            }

            // notify thread which is waiting for a new data about it
            ChangedEvent.Set();
            return true;
        }

        // Get frame from buffer

        public VideoFrame Get()
        {
        
                // Get hands out a slot that stays in the ring; the caller may use it only until
                // the next Get, which releases it for reuse by Put.
                lock (sync)
                {
                    if (isDisposed)
                    {
                        return null;
                    }

                    // currentIndex < 0 means no frame is held by the reader, so nothing is
                    // released on this call.
                    if (currentIndex < 0)
                    {
                        // if we are at the beginning - it is the first read attempt - return the first available frame

                        if (firstOccupiedIndex < 0)
                            return null;

                        // The frame stays occupied while the reader holds it, so Put cannot
                        // overwrite it.
                        currentIndex = firstOccupiedIndex;
                        return frames[currentIndex];
                    }

                    // if we have read a frame - move to the next one

                    // move forward to next frame
                    if (++firstOccupiedIndex == frames.Length)
                    {
                        // Releases the slot returned by the previous Get.
                        firstOccupiedIndex = 0;
                    }

                    // check for empty buffer
                    if (firstOccupiedIndex == firstFreeIndex)
                    {
                        // Resets both markers to -1 so the next Get starts a fresh read and Put
                        // records a new oldest slot.
                        firstOccupiedIndex = -1;
                        currentIndex = -1;
                        return null;
                    }

                    // a next available frame

                    currentIndex = firstOccupiedIndex;
                    return frames[currentIndex];
                }
            }

        // Statistics:
        // free percent
        public double FreePercent
        {
            get 
            { 
                // make local copy of data to make sure the occupied and free
                // indeces are in sync while calculatings the percent of used buffer
                int clocalFirstOccupiedIndex = firstOccupiedIndex;
                // Read without the lock, so the result can be momentarily stale but always lies
                // between 0 and 100.
                int clocalFirstFreeIndex = firstFreeIndex;

                // check empty case first
                if (clocalFirstOccupiedIndex < 0)
                    return PERCENT_FACTOR;

                // check full case
                if (clocalFirstOccupiedIndex == clocalFirstFreeIndex)
                    return 0;

                // get number of belonging frames
                int occupiedCount = clocalFirstFreeIndex - clocalFirstOccupiedIndex; // cover normal case where used frames are in one chunk
                // Wrapped case, e.g. 8 slots, occupied 6 and free 2: 2 - 6 + 8 = 4 frames used, 50
                // percent free.
                if (occupiedCount < 0) // cover the case when used frames are at the end and at the beginning of buffer
                    occupiedCount += frames.Length;

                return PERCENT_FACTOR * (frames.Length - occupiedCount) / frames.Length;
            }
        }

        private readonly object countersSync = new object();

        // Size of all frames, handed off to the buffer
        private long totalDataAmountInBytes;
        /// <summary>
        /// Each set also recomputes the average rate since the first set, so Put only ever adds to
        /// it.
        /// </summary>
        public long TotalDataAmountInBytes
        {
            get
            {
                lock (countersSync)
                {
                    return totalDataAmountInBytes;
                }
            }

            set
            {
                lock (countersSync)
                {
                    totalDataAmountInBytes = value;

                    // check the initial case of counters being not allocated yet
                    if (usageStartTime == null)
                    {
                        // The first set only starts the clock; a rate needs an elapsed interval.
                        usageStartTime = DateTime.Now;
                        usageRateInBytesPerSecond = 0;
                    }
                    else
                    {
                        // calculate the bayt rate  
                        DateTime utcNow = DateTime.Now;
                        double branchTime = (utcNow - (DateTime)usageStartTime).TotalSeconds;
                        // Below one millisecond the division would give a huge or infinite rate,
                        // so it reports 0.
                        if (branchTime > 0.001)
                        {
                            // Average over the whole lifetime, e.g. 30 MB after 10 s gives
                            // 3,000,000 bytes per second.
                            usageRateInBytesPerSecond = (long)Math.Round(totalDataAmountInBytes / branchTime);
                        }
                        else
                        {
                            usageRateInBytesPerSecond = 0;
                        }
                    }
                }
            }
        }

        // usage start time
        private DateTime? usageStartTime;

        // total data rate
        private long usageRateInBytesPerSecond;

        // Data transferrate in bytes/sec
        public long UsageRateInBytesPerSecond
        {
            get
            {
                lock (countersSync)
                {
                    return usageRateInBytesPerSecond;
                }
            }
        }

        // Dispose frame buffer - free unamanaged resources

        public void Dispose()
        {
            // Holding the frame lock ensures no Put or Get is touching a slot while it is freed.
            lock (sync)
            {
                // free all frames

                if ((frames != null) && (!isDisposed))
                {
                    for (int i = 0; i < frames.Length; i++)
                    {
                        VideoFrame frame = frames[i];
                        if (frame != null)
                        {
                            frame.Dispose();
                            frames[i] = null;
                        }
                    }
                }

                isDisposed = true;
            }

            // Wakes any consumer waiting on the event so it can see IsDisposed and stop.
            ChangedEvent.Set();
        }

        public bool IsDisposed { get { return isDisposed; } }

        public int FrameSizeInBytes
        {
            get { return frameSizeInBytes; }
        }

        public int SizeInFrames
        {
            get { return sizeInFrames; }
        }

        public int SizeInBytes
        {
            // Can overflow int for large buffers, e.g. 100 frames of 30 MB.
            get { return FrameSizeInBytes * SizeInFrames; }
        }
    }
}
