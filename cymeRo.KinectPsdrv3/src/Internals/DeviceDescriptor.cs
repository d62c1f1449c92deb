/*
 * Describes one attached Kinect USB device by its connection string, vendor and product id and
 * edition, and lists such devices for a pair of product ids.
 */
using System.Collections.Generic;
using System.Linq;
using Psdrv3GateManaged;

namespace cymeRo.KinectPsdrv3.Internals
{
    #region DeviceDescriptor struct

    internal struct DeviceDescriptor
    {
        public const ushort VID_MICROSOFT = 0x045E;
        public const ushort PID_CAMERA_XBOX = 0x02AE;
        public const ushort PID_CAMERA_WIN = 0x02BF;
        public const ushort PID_MOTOR_XBOX = 0x02B0;
        public const ushort PID_MOTOR_WIN = 0x02AF;

        public readonly string ConnectionString;
        public readonly ushort VendorId;
        public readonly ushort ProductId;
        public readonly Edition Edition;

        public DeviceDescriptor(string connectionString, ushort vendorId, ushort productId, Edition edition)
        {
            this.ConnectionString = connectionString;
            VendorId = vendorId;
            ProductId = productId;
            this.Edition = edition;
        }

        /// <summary>
        /// Initializes the USB layer first, then returns the Xbox-edition matches followed by the
        /// Windows-edition ones, each tagged with the product id it matched; no match gives an
        /// empty array.
        /// </summary>
        public static DeviceDescriptor[] Enumerate(ushort pidXbox, ushort pidWin)
        {
            UsbDevice.Init();

            return
                Enumerate(pidXbox, Edition.ForXbox)
                .Concat(Enumerate(pidWin, Edition.ForWindows))
                .ToArray();
        }

        private static IEnumerable<DeviceDescriptor> Enumerate(ushort pid, Edition edition)
        {
            // Lazy sequence: the USB query runs only when the public overload calls ToArray.
            return
                UsbDevice.EnumerateDevices(VID_MICROSOFT, pid)
                .Select((cs) => (new DeviceDescriptor(cs, VID_MICROSOFT, pid, edition)));
        }
    }

    #endregion
}
