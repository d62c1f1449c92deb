using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace cymeRo.BluetoothAndHid
{
    /// <summary>
    /// A local Bluetooth radio, held by its Windows handle until disposed.
    /// </summary>
    public sealed class BluetoothRadio : IDisposable
    {
        private IntPtr handle;

        private BluetoothRadio(IntPtr handle)
        {
            this.handle = handle;
            var info = new NativeMethods.BLUETOOTH_RADIO_INFO { dwSize = Marshal.SizeOf(typeof(NativeMethods.BLUETOOTH_RADIO_INFO)) };
            NativeMethods.BluetoothGetRadioInfo(handle, ref info);
            this.Address = new BluetoothAddress(info.address);
        }

        /// <summary>
        /// Returns at most maxCount radios. A machine without a Bluetooth radio, or without the
        /// Windows Bluetooth stack at all, has none.
        /// </summary>
        public static BluetoothRadio[] FindAll(int maxCount)
        {
            var radios = new List<BluetoothRadio>();
            var findParams = new NativeMethods.BLUETOOTH_FIND_RADIO_PARAMS { dwSize = Marshal.SizeOf(typeof(NativeMethods.BLUETOOTH_FIND_RADIO_PARAMS)) };
            IntPtr find, radio;
            try
            {
                find = NativeMethods.BluetoothFindFirstRadio(ref findParams, out radio);
            }
            catch (DllNotFoundException)
            {
                return radios.ToArray();
            }
            if (find == IntPtr.Zero)
                return radios.ToArray();

            try
            {
                do
                {
                    radios.Add(new BluetoothRadio(radio));
                }
                while (radios.Count < maxCount && NativeMethods.BluetoothFindNextRadio(find, out radio));
            }
            finally
            {
                NativeMethods.BluetoothFindRadioClose(find);
            }
            return radios.ToArray();
        }

        public BluetoothAddress Address { get; private set; }

        internal IntPtr Handle
        {
            get { return this.handle; }
        }

        public bool IsConnectable
        {
            get { return NativeMethods.BluetoothIsConnectable(this.handle); }
            set { NativeMethods.BluetoothEnableIncomingConnections(this.handle, value); }
        }

        public bool IsDiscoverable
        {
            get { return NativeMethods.BluetoothIsDiscoverable(this.handle); }
            set { NativeMethods.BluetoothEnableDiscovery(this.handle, value); }
        }

        /// <summary>
        /// Lists the devices the radio knows of that match the flags; with issueInquiry it also
        /// scans for up to timeout (rounded up to the API's 1.28 s steps, at most 48 of them).
        /// </summary>
        public IEnumerable<BluetoothDevice> FindDevices(TimeSpan timeout, bool returnAuthenticated, bool returnRemembered,
            bool returnUnknown, bool returnConnected, bool issueInquiry)
        {
            var searchParams = new NativeMethods.BLUETOOTH_DEVICE_SEARCH_PARAMS
            {
                dwSize = Marshal.SizeOf(typeof(NativeMethods.BLUETOOTH_DEVICE_SEARCH_PARAMS)),
                fReturnAuthenticated = returnAuthenticated,
                fReturnRemembered = returnRemembered,
                fReturnUnknown = returnUnknown,
                fReturnConnected = returnConnected,
                fIssueInquiry = issueInquiry,
                cTimeoutMultiplier = (byte)Math.Min(48, Math.Ceiling(timeout.TotalSeconds / 1.28)),
                hRadio = this.handle,
            };
            var devices = new List<BluetoothDevice>();
            var info = BluetoothDevice.NewInfo();
            var find = NativeMethods.BluetoothFindFirstDevice(ref searchParams, ref info);
            if (find == IntPtr.Zero)
                return devices;

            try
            {
                do
                {
                    devices.Add(new BluetoothDevice(this, info));
                    info = BluetoothDevice.NewInfo();
                }
                while (NativeMethods.BluetoothFindNextDevice(find, ref info));
            }
            finally
            {
                NativeMethods.BluetoothFindDeviceClose(find);
            }
            return devices;
        }

        public void Dispose()
        {
            if (this.handle != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(this.handle);
                this.handle = IntPtr.Zero;
            }
        }

        public override string ToString()
        {
            return this.Address.ToString();
        }
    }
}
