using System.Collections.Generic;
using cymeRo.Base.VideoSource;
using cymeRo.Xtion2.Properties;

namespace cymeRo.Xtion2
{
    /// <summary>
    /// Provider of Xtion 2 depth and color sources
    /// </summary>
    public sealed class Xtion2VideoSourceProvider : VideoSourceProviderBase
    {
        /// <summary>
        /// Singleton instance of video source provider for Xtion 2 sensors
        /// </summary>
        public static readonly IVideoSourceProvider Instance = new Xtion2VideoSourceProvider();

        private Xtion2VideoSourceProvider() { }

        public override IReadOnlyList<VideoDeviceModelInfo> SupportedDevices { get; } = new[]
        {
            Xtion2VideoSource.DeviceModel
        };

        /// <summary>
        /// OpenNI 2 comes with the program (the bundle registers its assembly); whether it runs shows when the
        /// enumerator is created, whose failure the base class reports.
        /// </summary>
        protected sealed override ProviderAvailability CheckAvailabilityImpl(out string message)
        {
            message = string.Empty;
            return ProviderAvailability.NoInstallationRequired;
        }

        protected sealed override IVideoSourceEnumerator CreateEnumerator(IWebCamVideoSourceEnumerator webCamVideoSourceEnumerator)
        {
            return new Xtion2VideoSourceEnumerator(webCamVideoSourceEnumerator);
        }

        /// <summary>
        /// The enumerator asks the webcams whether a Kinect 2 or an Xtion 2 is connected.
        /// </summary>
        public override bool RequiresWebCamEnumerator => true;

        public sealed override string Name => Resources.ProviderName;
    }
}
