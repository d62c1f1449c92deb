using System;
using System.Runtime.InteropServices;

namespace cymeRo.VideoStream
{
    // Class describes a video frame

    internal sealed class VideoFrame : IDisposable
    {
        // pointer to the buffer with video frame data
        private IntPtr data;

        /// <summary>
        /// Raw unmanaged copy; lengths are checked by the callers before it is used.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        static extern void RtlMoveMemory(IntPtr dest, IntPtr src, uint len);

        // max size of buffer containing data
        private int maxSizeInBytes;

        // actual size of buffer, containing data
        private int actualSizeInBytes;

        // flag indicates whether all data have to be freed on dispose
        private readonly bool freeOnDispose;

        // constructor
        public VideoFrame(int sizeInBytes)
        {
            if (sizeInBytes < 1)
            {
                throw new ArgumentOutOfRangeException("sizeInBytes");
            }
            maxSizeInBytes = sizeInBytes;
            actualSizeInBytes = 0;

            // Owned unmanaged memory, released in Dispose; contents start undefined and empty.
            data = Marshal.AllocHGlobal(sizeInBytes);
            freeOnDispose = true;
        }

        // constructor
        public VideoFrame(IntPtr data, int sizeInBytes)
        {
            // Wraps memory owned elsewhere; Dispose never frees it, so the owner must outlive this
            // frame.
            if (data == IntPtr.Zero)
            {
                throw new ArgumentNullException("data");
            }
            if (sizeInBytes < 1)
            {
                throw new ArgumentOutOfRangeException("sizeInBytes");
            }

            maxSizeInBytes = sizeInBytes;
            actualSizeInBytes = sizeInBytes;

            this.data = data;
            freeOnDispose = false;
        }

        public IntPtr Data
        {
            get { return data; }
        }

        // Get Size of allocated buffer
        public int MaxSizeInBytes
        {
            get { return maxSizeInBytes; }
        }

        public int ActualSizeInBytes
        {
            get { return actualSizeInBytes; }
            set
            {
                // The check tests the new value, so an out-of-range value is rejected here.
                if ((value < 0) || (value > MaxSizeInBytes))
                    throw new ArgumentOutOfRangeException("value");
                actualSizeInBytes = value;
            }
        }

        public void Dispose()
        {
            if (freeOnDispose)
            {
                // we need to check if data is present, because one may call Dispose few
                // times, since internal data may be marked as free
                if (data != IntPtr.Zero)
                {
                    // Pointer and sizes are cleared so a second Dispose does nothing.
                    Marshal.FreeHGlobal(data);
                    data = IntPtr.Zero;
                    actualSizeInBytes = 0;
                    maxSizeInBytes = 0;
                }
            }
        }

        // Clone the frame
        public VideoFrame Clone()
        {
            // Clone always owns its memory even if this frame wraps external memory.
            VideoFrame clone = new VideoFrame(MaxSizeInBytes);
            CopyTo(clone);
            return clone;
        }

        // Copy this frame to destination
        public void CopyTo(VideoFrame dst)
        {
            // Only the used bytes are copied, so a smaller destination is fine if it holds
            // ActualSizeInBytes.
            if (dst.maxSizeInBytes < actualSizeInBytes)
            {
                throw new ArgumentException("dst.MaxSizeInBytes should be >= of this.ActualSizeInBytes");
            }
            if (actualSizeInBytes > 0)
            {
                RtlMoveMemory(dst.data, data, (uint)actualSizeInBytes);
            }

            dst.actualSizeInBytes = actualSizeInBytes;
        }

        // Fill up the frame with data from provided array
        public void FillFrom(byte[] frame, int size)
        {
            if (frame == null)
            {
                throw new ArgumentNullException("frame");
            }
            // A negative size passes this check and is stored as is.
            if ((frame.Length < size) || (size > maxSizeInBytes))
            {
                throw new ArgumentOutOfRangeException("size");
            }

            actualSizeInBytes = size;

            // fill up the buffer
            if (actualSizeInBytes != 0)
                Marshal.Copy(frame, 0, data, size); // up to this.ActualSizeInBytes

        }
    }
}
