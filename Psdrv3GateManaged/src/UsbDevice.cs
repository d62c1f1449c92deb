using System;
using System.Runtime.InteropServices;

namespace Psdrv3GateManaged
{
    /// <summary>
    /// An open USB device, found by its connection string (the device path), with vendor control
    /// transfers and endpoints.
    /// </summary>
    public sealed class UsbDevice : IDisposable
    {
        private const uint ControlTimeoutMilliseconds = 1000;

        private static readonly object initSync = new object();
        private static bool isInitialized;

        private IntPtr handle;

        /// <summary>
        /// Opens the device; the USB layer is initialized first if it was not yet.
        /// </summary>
        public UsbDevice(string connectionString)
        {
            Init();
            this.handle = Psdrv3Gate.OpenDeviceByPath(connectionString);
        }

        /// <summary>
        /// Initializes the USB layer once per process; later calls do nothing.
        /// </summary>
        public static void Init()
        {
            lock (initSync)
            {
                if (!isInitialized)
                {
                    Psdrv3Gate.Init();
                    isInitialized = true;
                }
            }
        }

        public static string[] EnumerateDevices(ushort vendorId, ushort productId)
        {
            return Psdrv3Gate.EnumerateDevices(vendorId, productId);
        }

        internal IntPtr Handle
        {
            get { return this.handle; }
        }

        public bool IsDisposed
        {
            get { return this.handle == IntPtr.Zero; }
        }

        public UsbInterface Interface
        {
            get { return Psdrv3Gate.GetInterface(this.handle); }
            set { Psdrv3Gate.SetInterface(this.handle, value); }
        }

        /// <summary>
        /// Sends data with a vendor request to the device.
        /// </summary>
        public void SendControlMsg(byte request, ushort value, byte[] data)
        {
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                UsbException.ThrowIfStatusNotOk(Psdrv3Gate.SendControl(this.handle, UsbControlType.Vendor, request, value, 0, pinned.AddrOfPinnedObject(), (uint)data.Length, ControlTimeoutMilliseconds));
            }
            finally
            {
                pinned.Free();
            }
        }

        /// <summary>
        /// Receives the device's answer to a vendor request into data.
        /// </summary>
        /// <returns>The number of bytes received; a short reply is not an error.</returns>
        public int ReceiveControlMsg(byte request, ushort value, byte[] data)
        {
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                uint bytesReceived;
                int status = Psdrv3Gate.ReceiveControl(this.handle, UsbControlType.Vendor, request, value, 0, pinned.AddrOfPinnedObject(), (uint)data.Length, out bytesReceived, ControlTimeoutMilliseconds);
                if (status != Psdrv3Gate.XN_STATUS_USB_NOT_ENOUGH_DATA)
                    UsbException.ThrowIfStatusNotOk(status);

                return (int)bytesReceived;
            }
            finally
            {
                pinned.Free();
            }
        }

        /// <summary>
        /// Opens a streaming (isochronous) endpoint; the direction is taken from the endpoint id's
        /// high bit.
        /// </summary>
        public UsbEndPoint OpenEndPoint(ushort endPointId)
        {
            return new UsbEndPoint(this, endPointId);
        }

        /// <summary>
        /// Closes the device, and with it all its endpoints.
        /// </summary>
        public void Dispose()
        {
            if (this.handle != IntPtr.Zero)
            {
                Psdrv3Gate.CloseDeviceNoThrow(this.handle);
                this.handle = IntPtr.Zero;
            }
        }
    }
}
