// Stand-in for the WinUSBNet library (MadWizard.WinUSBNet, a WinUSB wrapper that no registry serves): only the
// members cymeRo.PsEye calls. There is no WinUSB here: the one device it lists is simulated (SimulatedPsEye).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MadWizard.WinUSBNet
{
    /// <summary>
    /// A device found by <see cref="USBDevice.GetDevices"/>.
    /// </summary>
    public class USBDeviceInfo
    {
        internal USBDeviceInfo(string devicePath, string deviceInstanceId)
        {
            DevicePath = devicePath;
            DeviceInstanceId = deviceInstanceId;
        }

        public string DevicePath { get; private set; }

        public string DeviceInstanceId { get; private set; }
    }

    public class USBDeviceDescriptor
    {
        internal USBDeviceDescriptor(string pathName)
        {
            PathName = pathName;
        }

        public string PathName { get; private set; }
    }

    /// <summary>
    /// An opened device: vendor control transfers and its pipes.
    /// </summary>
    public class USBDevice : IDisposable
    {
        readonly SimulatedPsEye device;

        /// <summary>
        /// The devices whose driver registered the interface GUID: the simulated camera for its GUID,
        /// none for any other.
        /// </summary>
        public static USBDeviceInfo[] GetDevices(Guid guid)
        {
            return guid == SimulatedPsEye.InterfaceGuid ? new[] { SimulatedPsEye.Info } : new USBDeviceInfo[0];
        }

        public USBDevice(USBDeviceInfo deviceInfo)
        {
            if (deviceInfo.DevicePath != SimulatedPsEye.Info.DevicePath)
            {
                throw new IOException("Failed to open WinUSB device handle.");
            }
            device = SimulatedPsEye.Instance;
            Descriptor = new USBDeviceDescriptor(deviceInfo.DevicePath);
            Pipes = new[] { new USBPipe(this, SimulatedPsEye.BulkInAddress) };
        }

        public USBDeviceDescriptor Descriptor { get; private set; }

        public USBPipe[] Pipes { get; private set; }

        internal bool IsDisposed { get; private set; }

        internal SimulatedPsEye Device
        {
            get
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException("USB device object has been disposed.");
                }
                return device;
            }
        }

        public int ControlIn(byte requestType, byte request, int value, int index, byte[] buffer)
        {
            buffer[0] = Device.ReadBridge((byte)index);
            return 1;
        }

        public void ControlOut(byte requestType, byte request, int value, int index, byte[] buffer)
        {
            Device.WriteBridge((byte)index, buffer[0]);
        }

        public void Dispose()
        {
            IsDisposed = true;
            device.Wake();
        }
    }

    /// <summary>
    /// A bulk pipe. Reads complete in the order they were begun, as WinUSB queues them.
    /// </summary>
    public class USBPipe
    {
        readonly USBDevice owner;
        Task<int> lastRead = Task.FromResult(0);

        internal USBPipe(USBDevice owner, byte address)
        {
            this.owner = owner;
            Address = address;
        }

        public byte Address { get; private set; }

        public bool IsIn
        {
            get { return (Address & 0x80) != 0; }
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int bytesToRead, AsyncCallback userCallback, object stateObject)
        {
            lock (this)
            {
                lastRead = lastRead.ContinueWith((previous, state) => owner.Device.ReadBulk(owner, buffer, offset, bytesToRead),
                    stateObject);
                if (userCallback != null)
                {
                    lastRead.ContinueWith(read => userCallback(read));
                }
                return lastRead;
            }
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            try
            {
                return ((Task<int>)asyncResult).Result;
            }
            catch (AggregateException exc)
            {
                throw exc.InnerException;
            }
        }
    }
}
