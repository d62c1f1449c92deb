/*
 * Prepares a Bluetooth radio and picks out PS Move controllers from its devices: EnumeratePsMoves
 * scans and filters by name through IsPsMove, while IsSuitable turns on connectability and
 * discoverability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.BluetoothAndHid;

namespace cymeRo.PsMove
{
	internal static class Extensions
	{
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

			// Re-reads both flags, so this returns false if a setter had no effect.
			return radio.IsConnectable && radio.IsDiscoverable;
		}

		public static IEnumerable<BluetoothDevice> EnumeratePsMoves(this BluetoothRadio radio)
		{
			// Runs only at first enumeration, since this is an iterator.
			var devs = radio.FindDevices(TimeSpan.FromSeconds(3), true, true, true, true, false);
			foreach( var item in devs )
			{
				if( item.IsPsMove() )
				{
					yield return item;
				}
			}
		}

		public static Boolean IsHidServiceInstalled(this BluetoothDevice dev)
		{
			BluetoothService[] svcs;
			// Also false when the services cannot be read.
			return dev.TryGetInstalledServicies(out svcs) && svcs.Contains(BluetoothService.HumanInterfaceDevice);
		}

		public static Boolean IsPsMove(this BluetoothDevice dev)
		{
			// Null names become empty, and the matching ignores case.
			var name = dev.Name ?? String.Empty;
			return String.Compare(name, "Motion Controller", true) == 0 || String.Compare(name, "Sony Move", true) == 0;
		}
	}
}
