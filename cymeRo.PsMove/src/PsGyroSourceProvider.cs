using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.BluetoothAndHid;

namespace cymeRo.PsMove
{
    /// <summary>
    /// Lists the PS Moves connected as HID devices. A controller keeps its source for as long as
    /// it stays connected, so sources of two enumerations can be compared.
    /// </summary>
    public sealed class PsGyroSourceProvider : IGyroSourceProvider
    {
        public static readonly PsGyroSourceProvider Instance = new PsGyroSourceProvider();

        internal static readonly DeviceModelInfo Model = new DeviceModelInfo("PS Move", null);

        internal const int VendorId = 0x054C;
        internal const int ProductId = 0x03D5;

        private PsGyroSourceProvider()
        {
        }

        /// <summary>
        /// New controllers are opened (Ready, or Error with the reason); sources of controllers
        /// that are gone are closed and dropped.
        /// </summary>
        public IEnumerable<IGyroSource> Enumerate()
        {
            var present = HidDevice.FindPaths(VendorId, ProductId).ToList();

            lock (sources)
            {
                foreach (var path in sources.Keys.Except(present).ToList())
                {
                    sources[path].Dispose();
                    sources.Remove(path);
                }

                foreach (var path in present.Where(p => !sources.ContainsKey(p)))
                {
                    var source = new PsGyroSource(path);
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
            using (var procedure = new PairingProcedure(progressView))
                return procedure.Run();
        }

        public DeviceModelInfo SupportedDevice => Model;

        public void Dispose()
        {
            lock (sources)
            {
                foreach (var source in sources.Values)
                    source.Dispose();
                sources.Clear();
            }
        }

        private readonly Dictionary<string, PsGyroSource> sources = new Dictionary<string, PsGyroSource>();
    }
}
