using System.ComponentModel;

namespace cymeRo.Base.VideoSource
{
    /// <summary>
    /// Result of CheckAvailability. Only NoInstallationRequired and Installed mean that devices can
    /// be enumerated; every other value needs the user to act or means the driver cannot be used
    /// here.
    /// </summary>
    public enum ProviderAvailability
    {
        /// <summary>
        /// Installation not required, video source is ready to be used.
        /// </summary>
        [Description("")]
        NoInstallationRequired,

        /// <summary>
        /// Driver is installed.
        /// </summary>
        [Description("Installed")]
        Installed,

        /// <summary>
        /// Driver is not installed.
        /// </summary>
        [Description("Not installed")]
        NotInstalled,

        /// <summary>
        /// Driver with exactly the same represented (also called "role") API is installed,
        /// but the version of the driver is not compatible with this software.
        /// </summary>
        [Description("Incompatible version")]
        WrongVersion,

        /// <summary>
        /// Operating system is too old for the video source, it will not work on this computer
        /// regardless of the driver is installed.
        /// </summary>
        [Description("Not supported on this OS")]
        NotSupportedForThisOsVersion,

        /// <summary>
        /// Error was encountered during driver discovery process.
        /// </summary>
        [Description("Error")]
        Error
    }
}
