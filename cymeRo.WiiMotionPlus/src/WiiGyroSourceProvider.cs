using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.BluetoothAndHid;

namespace cymeRo.WiiMotionPlus
{
	/// <summary>
	/// Lists the Wii Remotes connected as HID devices. A remote keeps its source for as long as it
	/// stays connected, so sources of two enumerations can be compared.
	/// </summary>
	public sealed class WiiGyroSourceProvider : IGyroSourceProvider
	{
		public static readonly WiiGyroSourceProvider Instance = new WiiGyroSourceProvider();

		internal static readonly DeviceModelInfo Model = new DeviceModelInfo("Wii Remote with MotionPlus", null);

		private const int VendorId = 0x057E;

		/// <summary>
		/// RVL-CNT-01, and RVL-CNT-01-TR with the MotionPlus built in.
		/// </summary>
		private static readonly int[] ProductIds = { 0x0306, 0x0330 };

		private WiiGyroSourceProvider()
		{
		}

		/// <summary>
		/// New remotes are opened (Ready, or Error with the reason); sources of remotes that are
		/// gone are closed and dropped.
		/// </summary>
		public IEnumerable<IGyroSource> Enumerate()
		{
			var present = ProductIds.SelectMany(id => HidDevice.FindPaths(VendorId, id)).ToList();

			lock(sources)
			{
				foreach(var path in sources.Keys.Except(present).ToList())
				{
					sources[path].Dispose();
					sources.Remove(path);
				}

				foreach(var path in present.Where(p => !sources.ContainsKey(p)))
				{
					var source = new WiiGyroSource(path);
					source.TryReinit();
					sources.Add(path, source);
				}

				return sources.Values.ToList<IGyroSource>();
			}
		}

		public bool SupportsPairing => true;

		public bool RunPairing(IProgressView progressView, Func<bool> tryRerunPairingWithAdminRightsFunc, out string resultDescription)
		{
			resultDescription = null;
			using(var procedure = new PairingProcedure(progressView))
				return procedure.Run();
		}

		public DeviceModelInfo SupportedDevice => Model;

		public void Dispose()
		{
			lock(sources)
			{
				foreach(var source in sources.Values)
					source.Dispose();
				sources.Clear();
			}
		}

		private readonly Dictionary<string, WiiGyroSource> sources = new Dictionary<string, WiiGyroSource>();
	}
}
