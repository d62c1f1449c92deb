using System;
using System.Collections.Generic;

namespace cymeRo.Base.VideoSource.Contracts
{
    /// <summary>
    /// An abstract video source provider
    /// </summary>
    internal abstract class VideoSourceProviderContract : IVideoSourceProvider
    {
        /// <summary>
        /// These provider description members throw, so no name, installation items, download link
        /// or device list is available.
        /// </summary>
        public string Name => throw new NotImplementedException();
        public IReadOnlyList<string> InstallationItems => throw new NotImplementedException();
        public string DownloadLink => throw new NotImplementedException();
        public IReadOnlyList<VideoDeviceModelInfo> SupportedDevices => throw new NotImplementedException();
            
        /// <summary>
        /// Flag indicating whether this video source provider requires a WebCamVideoSourceEnumerator
        /// to be passed to TryGetEnumerator
        /// </summary>
        public bool RequiresWebCamEnumerator =>
            throw new NotImplementedException();

        /// <summary>
        /// Throws before message is assigned, so neither an availability value nor an explanation
        /// is returned.
        /// </summary>
        public ProviderAvailability CheckAvailability(out string message) =>
            throw new NotImplementedException();

        /// <summary>
        /// The enumerator argument is optional and defaults to null, and the call throws whether or
        /// not one is passed.
        /// </summary>
        public IVideoSourceEnumerator TryGetEnumerator(IWebCamVideoSourceEnumerator webCamEnumeratorOrNull = null) =>
            throw new NotImplementedException();
    }
}
