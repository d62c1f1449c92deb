/*
 * A singleton provider for Azure Kinect devices. Its CreateEnumerator ignores the web-cam
 * enumerator and returns a new K4AVideoSourceEnumerator. It reports itself as installed only on
 * 64-bit Windows 10 or later with build 17134 or higher, and it lists one supported device model.
 */
using cytaRia;
using cymeRo.Base.VideoSource;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace cymeRo.Kinect4Azure
{
    public sealed class K4AVideoSourceProvider : VideoSourceProviderBase
    {
        private K4AVideoSourceProvider() { }

        protected override IVideoSourceEnumerator CreateEnumerator(IWebCamVideoSourceEnumerator webCamEnumerator)
            => new K4AVideoSourceEnumerator();

        private static readonly TraceWriter trace = new TraceWriter(typeof(K4AVideoSourceProvider));

        /// <summary>
        /// The last argument is a pack URI to the model image, built from this assembly's name.
        /// </summary>
        internal static readonly VideoDeviceModelInfo DeviceModel = new VideoDeviceModelInfo(
            Properties.Resources.ModelName,
            true,
            true,
            $"/{typeof(K4AVideoSourceProvider).Assembly.GetName().Name};component/Properties/AzureKinect.png");

        protected override ProviderAvailability CheckAvailabilityImpl(out string message)
        {
            var os = Environment.OSVersion;
            // All three checks must pass. For example, build 17763 on a 32-bit OS is reported as
            // unsupported.
            if (os.IsWindows10OrHigher() && os.Version.Build >= 17134 && Environment.Is64BitOperatingSystem)
            {
                message = Properties.Resources.HowToSupport;
                return ProviderAvailability.Installed;
            }

            message = Properties.Resources.ProviderStatusUnsupportedOS;
            return ProviderAvailability.NotSupportedForThisOsVersion;
        }

        public static readonly IVideoSourceProvider Instance = new K4AVideoSourceProvider();

        public override string Name => Properties.Resources.ProviderName;

        /// <summary>
        /// Each read builds a new one-element array holding the shared DeviceModel.
        /// </summary>
        public override IReadOnlyList<VideoDeviceModelInfo> SupportedDevices => new VideoDeviceModelInfo[] { DeviceModel };
    }
}
