using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.BluetoothAndHid;
using cymeRo.WiiMotionPlus.Properties;

namespace cymeRo.WiiMotionPlus
{
	internal static class Extensions
	{
		/// <summary>
		/// Makes the radio connectable and discoverable; false when it didn't accept both.
		/// </summary>
		public static Boolean IsSuitable(this BluetoothRadio radio)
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
		/// Scans for three seconds, so remotes held in discoverable mode (1 and 2 pressed) that the
		/// radio doesn't know yet are found too.
		/// </summary>
		public static IEnumerable<BluetoothDevice> EnumerateWiimotes(this BluetoothRadio radio)
		{
			return radio.FindDevices(TimeSpan.FromSeconds(3), true, true, true, true, true).Where(IsWiimote);
		}

		public static Boolean IsHidServiceInstalled(this BluetoothDevice dev)
		{
			BluetoothService[] svcs;
			return dev.TryGetInstalledServicies(out svcs) && svcs.Contains(BluetoothService.HumanInterfaceDevice);
		}

		/// <summary>
		/// Case-insensitive exact match on the name of either model.
		/// </summary>
		public static Boolean IsWiimote(this BluetoothDevice dev)
		{
			var name = dev.Name ?? String.Empty;
			return String.Compare(name, "Nintendo RVL-CNT-01", true) == 0 || String.Compare(name, Resources.BluetoothDeviceName2, true) == 0;
		}
	}
}
