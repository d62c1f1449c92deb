using System;
using System.Collections.Generic;
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.RealSense2.Properties;

namespace cymeRo.RealSense2
{
    /// <summary>
    /// A category for Intel RealSense 2.x devices
    /// </summary>
    public class RealSense2VideoSourceProvider : VideoSourceProviderBase
    {
        /// <summary>
        /// Single shared provider; the private constructor prevents other instances.
        /// </summary>
        public static readonly IVideoSourceProvider Instance = new RealSense2VideoSourceProvider();

        public override IReadOnlyList<VideoDeviceModelInfo> SupportedDevices { get; } = KnownDeviceModelInfos.All;

        private RealSense2VideoSourceProvider()
        {
        }

        protected override ProviderAvailability CheckAvailabilityImpl(out string message)
        {
            OperatingSystem osVersion = Environment.OSVersion;
            // Available on Windows 10 build 15063 or later, or on Windows 8.1; every other system
            // is reported as unsupported.
            if (osVersion.IsWindows10OrHigher() && osVersion.Version.Build >= 15063 // CreationUpdate
                || osVersion.IsWindows8_1())
            {
                message = Resources.HowToSupport;
                // We shouldn't worry about for example Windows x86 being 64 bit or not
                // Because RealSense2VideoSource as well as codecs used in the original video source,
                // doesn't depend on bitness of assembly. The only constraint is that cymeRo itself
                // should have the same bitness as zalleLixCapture:
                // cymeRo.dll is 32-bit only, if zalleLixCapture is x86.

                return ProviderAvailability.NoInstallationRequired;
            }

            message = Resources.ProviderStatusUnsupportedOS;
            return ProviderAvailability.NotSupportedForThisOsVersion;
        }

        public override string Name => Resources.ProviderName;

        protected override IVideoSourceEnumerator CreateEnumerator(IWebCamVideoSourceEnumerator webCamEnumerator) => new RealSense2VideoSourceEnumerator();
    }
}
