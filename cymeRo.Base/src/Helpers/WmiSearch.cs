/*
 * Answers driver and device questions with WQL queries via System.Management: whether a system
 * driver exists, whether it is bound to a device with given USB vendor and product ids, and how
 * many such devices report no configuration error.
 */
using System;
using System.Management;
using System.Linq;

namespace cymeRo.Base.Helpers
{
	/// <summary>
	/// Helper class for searching data via Windows Management Instrumentation.
	/// </summary>
	public static class WmiSearch
	{
		public static bool IsDriverPresent(string driverName)
		{
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
				"SELECT * FROM Win32_SystemDriver WHERE Name = '" + EscapeWqlString(driverName) + "'"))
			{
				using (ManagementObjectCollection collection = searcher.Get())
				{
					return collection.Count > 0;
				}
			}
		}

		public static bool IsDriverSetForDevice(string driverName, int vendorId, int productId)
		{
			// The WQL form doubles each backslash, but this id is compared in .NET instead, so the
			// doubling is undone: ids 1 and 2 give \VID_0001&PID_0002\.
			string idString = GetIdString(vendorId, productId).Replace(@"\\", @"\");
			using (var searcher = new ManagementObjectSearcher(
				"ASSOCIATORS OF {Win32_SystemDriver.Name='" + EscapeWqlString(driverName) + "'} WHERE ResultClass = Win32_PnPEntity"))
			{
				using (var collection = searcher.Get())
				{
					return collection.Cast<ManagementBaseObject>().Any(item => ((string)item.GetPropertyValue("DeviceID")).IndexOf(idString, StringComparison.InvariantCultureIgnoreCase) >= 0);
				}
			}
		}

		public static int GetDeviceCount(int vendorId, int productId)
		{
			var idString = GetIdString(vendorId, productId);
			using (var searcher = new ManagementObjectSearcher(
				"SELECT DeviceID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0 AND DeviceID LIKE '%" + idString +
				"%'"))
			{
				using (var collection = searcher.Get())
				{
					return collection.Count;
				}
			}
		}

		private static string GetIdString(int vendorId, int productId)
		{
			// a single backslash is written as a double one for WQL string literals
			return string.Format(@"\\VID_{0:X4}&PID_{1:X4}\\", vendorId, productId);
		}

		private static string EscapeWqlString(string value)
		{
			if (value == null)
				return string.Empty;
			// Backslashes are doubled before quotes are escaped, so the backslash added for a
			// quote is not doubled again; null gives an empty name.
			return value.Replace(@"\", @"\\").Replace("'", @"\'");
		}

	}
}
