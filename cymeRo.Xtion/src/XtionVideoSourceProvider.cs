using System.Collections.Generic;
using cymeRo.Base.VideoSource;
using cymeRo.Xtion.Properties;

namespace cymeRo.Xtion
{
    /// <summary>
    /// Provider of ASUS Xtion, Xtion Live and PrimeSense Carmine sources, through OpenNI 1.
    /// </summary>
    public sealed class XtionVideoSourceProvider : VideoSourceProviderBase
    {
        public static readonly IVideoSourceProvider Instance = new XtionVideoSourceProvider();

        private XtionVideoSourceProvider()
        {
        }

        public override string Name
        {
            get { return Resources.ProviderName; }
        }

        public override IReadOnlyList<VideoDeviceModelInfo> SupportedDevices { get; } = new[]
        {
            DeviceModels.AsusXtion, DeviceModels.AsusXtionLive, DeviceModels.PrimeSenseCarmine
        };

        /// <summary>
        /// OpenNI comes with the program (the bundle registers its assembly); whether it runs shows
        /// when the enumerator is created, whose failure the base class reports.
        /// </summary>
        protected override ProviderAvailability CheckAvailabilityImpl(out string message)
        {
            message = string.Empty;
            return ProviderAvailability.NoInstallationRequired;
        }

        protected override IVideoSourceEnumerator CreateEnumerator(IWebCamVideoSourceEnumerator webCamEnumerator)
        {
            return new XtionVideoSourceEnumerator();
        }
    }
}
