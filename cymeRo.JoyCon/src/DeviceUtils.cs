using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.BluetoothAndHid;

namespace cymeRo.JoyCon
{
    internal static class DeviceUtils
    {
        /// <summary>
        /// Makes the radio connectable and discoverable; false when it didn't accept both.
        /// </summary>
        public static Boolean EnsureConnectable(this BluetoothRadio radio)
        {
            if( !radio.IsConnectable )
            {
                radio.IsConnectable = true;
            }

            if( !radio.IsDiscoverable )
            {
                radio.IsDiscoverable = true;
            }

            return radio.IsConnectable && radio.IsDiscoverable;
        }

        /// <summary>
        /// Scans for three seconds, so controllers in sync mode that the radio doesn't know yet
        /// are found too.
        /// </summary>
        public static IEnumerable<BluetoothDevice> EnumerateJoyCons(this BluetoothRadio radio)
        {
            return radio.FindDevices(TimeSpan.FromSeconds(3), true, true, true, true, true).Where(IsJoyCon);
        }

        public static Boolean IsHidServiceInstalled(this BluetoothDevice dev)
        {
            BluetoothService[] svcs;
            return dev.TryGetInstalledServicies(out svcs) && svcs.Contains(BluetoothService.HumanInterfaceDevice);
        }

        /// <summary>
        /// The controllers name themselves "Joy-Con (L)" and "Joy-Con (R)".
        /// </summary>
        public static Boolean IsJoyCon(this BluetoothDevice dev)
        {
            var name = dev.Name ?? String.Empty;
            return name.StartsWith("Joy-Con", StringComparison.OrdinalIgnoreCase);
        }
    }
}
