using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace cymeRo.BluetoothAndHid
{
    /// <summary>
    /// A remote device as the radio that found it knows it. The state is a snapshot taken when the
    /// device was found or last refreshed; the Try methods work through that radio, so use them
    /// before disposing it.
    /// </summary>
    public sealed class BluetoothDevice
    {
        private readonly BluetoothRadio radio;

        private NativeMethods.BLUETOOTH_DEVICE_INFO info;

        internal BluetoothDevice(BluetoothRadio radio, NativeMethods.BLUETOOTH_DEVICE_INFO info)
        {
            this.radio = radio;
            this.info = info;
        }

        internal static NativeMethods.BLUETOOTH_DEVICE_INFO NewInfo()
        {
            return new NativeMethods.BLUETOOTH_DEVICE_INFO { dwSize = Marshal.SizeOf(typeof(NativeMethods.BLUETOOTH_DEVICE_INFO)) };
        }

        public string Name
        {
            get { return this.info.szName; }
        }

        public BluetoothAddress Address
        {
            get { return new BluetoothAddress(this.info.Address); }
        }

        public bool IsConnected
        {
            get { return this.info.fConnected; }
        }

        public bool IsAuthenticated
        {
            get { return this.info.fAuthenticated; }
        }

        /// <summary>
        /// Removes the device from the system's list of known devices.
        /// </summary>
        public bool TryRemove()
        {
            var address = this.info.Address;
            return NativeMethods.BluetoothRemoveDevice(ref address) == NativeMethods.ERROR_SUCCESS;
        }

        /// <summary>
        /// Re-reads the device state from the radio.
        /// </summary>
        public bool TryRefresh()
        {
            return NativeMethods.BluetoothGetDeviceInfo(this.radio.Handle, ref this.info) == NativeMethods.ERROR_SUCCESS;
        }

        /// <summary>
        /// Pairs without a passkey (no man-in-the-middle protection), as game controllers expect.
        /// </summary>
        public bool TryAuthenticate()
        {
            return NativeMethods.BluetoothAuthenticateDeviceEx(IntPtr.Zero, this.radio.Handle, ref this.info, IntPtr.Zero,
                NativeMethods.MITMProtectionNotRequired) == NativeMethods.ERROR_SUCCESS;
        }

        public bool TrySetServiceState(BluetoothService service, bool enable)
        {
            var guid = service.Guid;
            return NativeMethods.BluetoothSetServiceState(this.radio.Handle, ref this.info, ref guid,
                enable ? NativeMethods.BLUETOOTH_SERVICE_ENABLE : NativeMethods.BLUETOOTH_SERVICE_DISABLE) == NativeMethods.ERROR_SUCCESS;
        }

        public bool TryGetInstalledServicies(out BluetoothService[] services)
        {
            var guids = new Guid[16];
            var count = guids.Length;
            if (NativeMethods.BluetoothEnumerateInstalledServices(this.radio.Handle, ref this.info, ref count, guids) != NativeMethods.ERROR_SUCCESS)
            {
                services = null;
                return false;
            }
            services = guids.Take(count).Select(g => new BluetoothService(g)).ToArray();
            return true;
        }

        public override string ToString()
        {
            return String.Format("{0} ({1})", this.Name, this.Address);
        }
    }
}
