using cytaRia;
using cymeRo.Astra.Properties;
using cymeRo.Base.VideoSource;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace cymeRo.Astra
{
    /// <summary>
    /// Provider of Astra depth and color sources
    /// </summary>
    public sealed class AstraVideoSourceProvider : VideoSourceProviderBase
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof(AstraVideoSourceProvider));

        /// <summary>
        /// Singleton instance of video source provider for Astra sensors
        /// </summary>
        public static readonly IVideoSourceProvider Instance = new AstraVideoSourceProvider();

        /// <summary>
        /// Private constructor; the provider is used only through Instance.
        /// </summary>
        private AstraVideoSourceProvider() { }

        /// <summary>
        /// Gets a list of Astra sensors that can be provided by this provider
        /// </summary>
        public override IReadOnlyList<VideoDeviceModelInfo> SupportedDevices { get; } = new[]
        {
            AstraVideoSource.DeviceModel
        };

        /// <summary>
        /// Checks availability of this provider, ensures driver is correct
        /// </summary>
        /// <param name="message">Info, warning or error message related to this provider</param>
        /// <returns>VideoSourceProviderAvailability</returns>
        protected sealed override ProviderAvailability CheckAvailabilityImpl(out string message)
        {
            // Minimum driver version, compared against the file version of obdrv4.sys in the
            // system drivers folder.
            string astraDriverVersion = Resources.DriverVersion;

            var filePath = Path.Combine(System.Environment.SystemDirectory, @"drivers", "obdrv4.sys");
            if (File.Exists(filePath))
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                // Version.Parse throws on a FileVersion that is not a plain dotted number, such as
                // one with text appended.
                if (System.Version.Parse(versionInfo.FileVersion).CompareTo(System.Version.Parse(astraDriverVersion)) < 0)
                {
                    message = string.Format(Resources.WrongVersionOfDriver, Name, versionInfo.FileVersion, astraDriverVersion);
                    // Older driver: a wrong version, and the message names the provider, the
                    // installed and the required version.
                    return ProviderAvailability.WrongVersion;
                }

                message = string.Empty;
                return ProviderAvailability.Installed;
            }

            // No driver file: reported as not installed, with instructions naming the
            // required version.
            message = string.Format(Resources.HowToSupport, astraDriverVersion);
            return ProviderAvailability.NotInstalled;
        }

        /// <summary>
        /// Instantiates a enumerator of Astra sources
        /// </summary>
        /// <param name="webCamVideoSourceEnumerator">Enumerator for connected webcams</param>
        /// <returns>IVideoSourceEnumerator</returns>
        protected sealed override IVideoSourceEnumerator CreateEnumerator(IWebCamVideoSourceEnumerator webCamVideoSourceEnumerator)
        {
            return new AstraVideoSourceEnumerator(webCamVideoSourceEnumerator);
        }

        /// <summary>
        /// Gets a flag indicating whether this sensor requires access to webcams
        /// </summary>
        public override bool RequiresWebCamEnumerator => true;

        /// <summary>
        /// Gets a human-readable name of this video source provider
        /// </summary>
        public sealed override string Name => Resources.ProviderName;

        /// <summary>
        /// Gets a direct URL where the driver for this provider can be downloaded
        /// </summary>
        public sealed override string DownloadLink => Resources.DownloadLink;
    }
}
