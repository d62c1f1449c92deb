using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;

namespace cymeRo.BluetoothAndHid
{
    /// <summary>
    /// One HID device by its system path, over HidSharp. Open it before creating its stream or
    /// reading feature reports; Dispose closes it.
    /// </summary>
    public sealed class HidDevice : IDisposable
    {
        private readonly string path;

        private HidStream stream;

        public HidDevice(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Paths of the connected HID devices with this vendor and product id.
        /// </summary>
        public static IEnumerable<string> FindPaths(int vendorId, int productId)
        {
            return DeviceList.Local.GetHidDevices(vendorId, productId).Select(d => d.DevicePath).ToList();
        }

        /// <summary>
        /// Throws <see cref="IOException"/> when the device is gone or can't be opened.
        /// </summary>
        public void Open()
        {
            var device = DeviceList.Local.GetHidDevices().FirstOrDefault(d => d.DevicePath == this.path);
            if (device == null)
                throw new IOException("HID device not found: " + this.path);

            this.stream = device.Open();
        }

        /// <summary>
        /// The device's report stream: each Read returns one input report, each Write sends one
        /// output report (report id in the first byte). HidSharp sizes reports from the device's
        /// descriptor, so the caller's report length needs no buffer of its own here.
        /// </summary>
        public Stream CreateStream(int reportLength)
        {
            return this.stream;
        }

        /// <summary>
        /// Reads the feature report whose id is in buffer[0] into buffer.
        /// </summary>
        public void GetFeature(byte[] buffer)
        {
            this.stream.GetFeature(buffer);
        }

        /// <summary>
        /// Sends buffer as the feature report whose id is in buffer[0].
        /// </summary>
        public void SetFeature(byte[] buffer)
        {
            this.stream.SetFeature(buffer);
        }

        public void Dispose()
        {
            this.stream?.Dispose();
            this.stream = null;
        }
    }
}
