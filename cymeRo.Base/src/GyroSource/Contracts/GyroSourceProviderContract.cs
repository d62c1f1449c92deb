/*
 * Implements IGyroSourceProvider in an abstract internal class in which enumeration, the pairing
 * flag, pairing itself, the supported device and Dispose all throw NotImplementedException.
 */
using System;
using System.Collections.Generic;

namespace cymeRo.Base.GyroSource.Contracts
{
    internal abstract class GyroSourceProviderContract : IGyroSourceProvider
    {
        public IEnumerable<IGyroSource> Enumerate() => throw new NotImplementedException();

        public bool SupportsPairing => throw new NotImplementedException();

        /// <summary>
        /// Because RunPairing throws, resultDescription is never assigned and the admin-rights
        /// callback is never invoked.
        /// </summary>
        public bool RunPairing(IProgressView progressView,
            Func<bool> tryRerunPairingWithAdminRightsFunc,
            out string resultDescription) => throw new NotImplementedException();

        public DeviceModelInfo SupportedDevice => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }
}
