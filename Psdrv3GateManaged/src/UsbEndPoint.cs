using System;

namespace Psdrv3GateManaged
{
    /// <summary>
    /// An open endpoint of a <see cref="UsbDevice"/>, read by the library's own read thread.
    /// </summary>
    public sealed class UsbEndPoint : IDisposable
    {
        private const uint ReadTimeoutMilliseconds = 1000;

        private IntPtr handle;

        /// <summary>
        /// Kept while the read thread runs: the library holds only a function pointer to it.
        /// </summary>
        private UsbReadCallback readCallback;

        internal UsbEndPoint(UsbDevice device, ushort endPointId)
        {
            UsbDirection direction = (endPointId & 0x80) != 0 ? UsbDirection.In : UsbDirection.Out;
            this.handle = Psdrv3Gate.OpenEndPoint(device.Handle, endPointId, UsbEndPointType.Isohronous, direction);
        }

        /// <summary>
        /// Starts reading numBuffers buffers of bufferSize bytes in parallel; callback gets each
        /// filled buffer.
        /// </summary>
        public void StartReadThread(int bufferSize, int numBuffers, UsbReadCallback callback, IntPtr callbackData)
        {
            this.readCallback = callback;
            Psdrv3Gate.InitReadThread(this.handle, (uint)bufferSize, (uint)numBuffers, ReadTimeoutMilliseconds, callback, callbackData);
        }

        public void StopReadThread()
        {
            Psdrv3Gate.ShutdownReadThread(this.handle);
            this.readCallback = null;
        }

        public void Dispose()
        {
            if (this.handle != IntPtr.Zero)
            {
                Psdrv3Gate.CloseEndPointNoThrow(this.handle);
                this.handle = IntPtr.Zero;
            }
        }
    }
}
