using System;
using System.Collections.Generic;
using cymeRo.Base.VideoSource;
using libfreenect2Net;

namespace cymeRo.Libfreenect2
{
    /// <summary>
    /// Provider of Kinect v2 sources through libfreenect2, the open driver, over the libfreenect2Net
    /// wrapper (the bundle registers its assembly).
    /// </summary>
    public sealed class Libfreenect2VideoSourceProvider : VideoSourceProviderBase
    {
        public static readonly IVideoSourceProvider Instance = new Libfreenect2VideoSourceProvider();

        private Libfreenect2VideoSourceProvider()
        {
        }

        public override string Name
        {
            get { return "Kinect v2 (libfreenect2)"; }
        }

        public override IReadOnlyList<VideoDeviceModelInfo> SupportedDevices { get; } = new[] { Libfreenect2VideoSource.DeviceModel };

        /// <summary>
        /// The library is there when its context can be made; without the native library the
        /// wrapper's message is reported.
        /// </summary>
        protected override ProviderAvailability CheckAvailabilityImpl(out string message)
        {
            try
            {
                new Context().Dispose();
            }
            catch (DllNotFoundException exc)
            {
                message = exc.Message;
                return ProviderAvailability.NotInstalled;
            }

            message = string.Empty;
            return ProviderAvailability.Installed;
        }

        protected override IVideoSourceEnumerator CreateEnumerator(IWebCamVideoSourceEnumerator webCamEnumerator)
        {
            return new Libfreenect2VideoSourceEnumerator();
        }
    }
}
