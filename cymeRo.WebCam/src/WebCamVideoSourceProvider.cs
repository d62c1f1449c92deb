using System.Collections.Generic;
using cymeRo.Base.VideoSource;
using cymeRo.WebCam.Properties;

namespace cymeRo.WebCam
{
    /// <summary>
    /// Provider of webcams: the DirectShow video input devices, which come with Windows and need no
    /// driver of ours. Its enumerator also serves the depth cameras whose colour camera is a webcam.
    /// </summary>
    public sealed class WebCamVideoSourceProvider : VideoSourceProviderBase, IWebCamVideoSourceProvider
    {
        /// <summary>Webcam provider instance.</summary>
        public static readonly WebCamVideoSourceProvider Instance = new WebCamVideoSourceProvider();

        private WebCamVideoSourceEnumerator enumerator;

        /// <summary>
        /// Private so that Instance is the only provider.
        /// </summary>
        private WebCamVideoSourceProvider()
        {
        }

        public override string Name => Resources.ProviderName;

        public override IReadOnlyList<VideoDeviceModelInfo> SupportedDevices { get; } = new[]
        {
            DeviceModels.LogitechQuickCam,
            DeviceModels.LogitechC922,
            DeviceModels.LogitechBrio,
            DeviceModels.GenericWebCamera
        };

        protected override ProviderAvailability CheckAvailabilityImpl(out string message)
        {
            message = string.Empty;
            return ProviderAvailability.NoInstallationRequired;
        }

        protected override IVideoSourceEnumerator CreateEnumerator(IWebCamVideoSourceEnumerator webCamEnumerator)
        {
            return enumerator = new WebCamVideoSourceEnumerator();
        }

        /// <summary>
        /// The current enumerator as a webcam enumerator, or null when none can be created.
        /// </summary>
        public new IWebCamVideoSourceEnumerator TryGetEnumerator(IWebCamVideoSourceEnumerator webCamEnumeratorOrNull = null)
        {
            return (IWebCamVideoSourceEnumerator)base.TryGetEnumerator(webCamEnumeratorOrNull);
        }

        public bool IsThereKinect2WebCam => TryGetEnumerator()?.IsThereKinect2WebCam ?? false;

        public bool IsThereXtion2WebCam => TryGetEnumerator()?.IsThereXtion2WebCam ?? false;

        public IVideoSource CreateAstraVideoSource(string astraDepthSensorDevicePath)
        {
            return TryGetEnumerator()?.CreateAstraVideoSource(astraDepthSensorDevicePath);
        }

        /// <summary>
        /// Disposes the last enumerator and with it every webcam it listed.
        /// </summary>
        public void Dispose()
        {
            enumerator?.Dispose();
        }
    }
}
