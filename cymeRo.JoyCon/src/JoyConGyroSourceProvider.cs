using System;
using System.Collections.Generic;
using System.Linq;

using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.BluetoothAndHid;

namespace cymeRo.JoyCon
{
    /// <summary>
    /// Lists the Joy-Cons connected as HID devices. A controller keeps its source for as long as
    /// it stays connected, so sources of two enumerations can be compared.
    /// </summary>
    public sealed class JoyConGyroSourceProvider : IGyroSourceProvider
    {
        public static readonly JoyConGyroSourceProvider Instance = new JoyConGyroSourceProvider();

        internal static readonly DeviceModelInfo Model = new DeviceModelInfo("Joy-Con", null);

        private const int VendorId = 0x057E;
        private const int LeftProductId = 0x2006;
        private const int RightProductId = 0x2007;

        private readonly Dictionary<string, JoyConGyroSource> sources = new Dictionary<string, JoyConGyroSource>();

        private JoyConGyroSourceProvider()
        {
        }

        /// <summary>
        /// New controllers are opened (Ready, or Error with the reason); sources of controllers
        /// that are gone are closed and dropped.
        /// </summary>
        public IEnumerable<IGyroSource> Enumerate()
        {
            var left = HidDevice.FindPaths(VendorId, LeftProductId).ToList();
            var present = left.Concat(HidDevice.FindPaths(VendorId, RightProductId)).ToList();

            lock (sources)
            {
                foreach (var path in sources.Keys.Except(present).ToList())
                {
                    sources[path].Dispose();
                    sources.Remove(path);
                }

                foreach (var path in present.Where(p => !sources.ContainsKey(p)))
                {
                    var source = new JoyConGyroSource(path, left.Contains(path));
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
    }
}
