using System.Collections.Generic;

namespace cymeRo.Base.VideoSource
{
    /// <summary>
    /// Describes one driver family: how to check and install it, and how to list its devices.
    /// </summary>
    public interface IVideoSourceProvider
    {
        /// <summary>
        /// Gets the name of the media source for publishing in the UI.
        /// </summary>
        /// <remarks>
        /// This string may not change while the <see cref="IVideoSourceProvider"/> object instance is alive.
        /// </remarks>
        string Name { get; }

        /// <summary>
        /// Gets a textual list of items that will be installed if the driver has to be installed,
        /// so that the used can be informed before the actual installation is done.
        /// </summary>
        /// <remarks>
        /// If the membership of this provider does not imply any installation (e.g. Dxva brings the driver with itself by default),
        /// it is OK to return empty list.
        /// </remarks>
        IReadOnlyList<string> InstallationItems { get; }

        /// <summary>
        /// Gets link to the installer/downloader page, if the driver is not already available.
        /// </summary>
        /// <remarks>
        /// This is presumed to be the same regardless of whether there is some easy-way-out or not.
        /// Thus, for Kinect, installer for v1 will be downloaded, but if the helper library cymeRoKinect2Fix
        /// is installable it will be downloaded in the background after or before the user clicks the given link.
        /// If the membership of this provider does not imply any installation (e.g. Dxva brings the driver with itself by default),
        /// it is OK to return empty string.
        /// </remarks>
        string DownloadLink { get; }

        /// <summary>
        /// Returns a list of supported device presets.
        /// This can be used in GUI to present a list of preconfigured cameras to the user.
        /// </summary>
        IReadOnlyList<VideoDeviceModelInfo> SupportedDevices { get; }

        /// <summary>
        /// Check whether the service is installed and possibly whether it's compatible with the zalleLix Recorder.
        /// </summary>
        /// <returns>
        /// - <see cref="ProviderAvailability.Installed"/> if the driver with the required API is installed and compatible
        /// - <see cref="ProviderAvailability.WrongVersion"/> if the driver with the requied API is installed, but it's not compatible
        /// - <see cref="ProviderAvailability.NotInstalled"/> if the driver with the required API is not installed
        /// </returns>
        /// <remarks>
        /// If <see cref="IVideoSourceProvider"/> implements <see cref="IWebCamVideoSourceEnumerator"/> for the purpose of
        /// enabling activating Kinect2 by simple plug-in (such as cymeRoKinect2Fix), it is also necessary
        /// to check whether that library is installed. When it is, and the library is compatible with the recorder,
        /// return <see cref="ProviderAvailability.Installed"/>.
        /// </remarks>
        ProviderAvailability CheckAvailability(out string message);

        /// <summary>
        /// Gets an object used to enumerate existing devices.
        /// </summary>
        /// <param name="webCamEnumeratorOrNull">When <see cref="IVideoSourceProvider.RequiresWebCamEnumerator"/> returns true, it is
        /// required that this parameter is passed the current value of webCamEnumeratorFactory.Value.</param>
        IVideoSourceEnumerator TryGetEnumerator(IWebCamVideoSourceEnumerator webCamEnumeratorOrNull = null);

        /// <summary>
        /// Gets value that is true if calling of <see cref="TryGetEnumerator"/> requires a WebCam enumerator
        /// to produce its result. Used in advanced performance optimizations of enumeration of all devices
        /// even when their drivers are not installed (e.g. <see cref="IWebCamVideoSourceEnumerator"/> is an extension
        /// to Kinect2 which needs itself be installed in order to make Kinect2 work).
        /// </summary>
        bool RequiresWebCamEnumerator { get; }
    }
}
