/*
 * Builds a fixed snapshot of a video source provider's state for display. Flags are derived from
 * the provider's status, and the message, installation items and download link are copied only
 * when those flags call for them. The private constructor and setters mean only the factory method
 * can create and fill an instance.
 */
using System.Collections.Generic;
using System.Linq;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.VideoSource;

namespace cymeRo.Recorder
{
    internal class CameraType
    {
        private CameraType()
        {
        }

        public static CameraType FromProvider(IVideoSourceProvider provider)
        {
            var needsAttention =
                new[] {ProviderStatus.Unsupported, ProviderStatus.NeedsAttention}.Contains(provider.Status);

            // Every status except Error counts as supportable, including Unsupported.
            var canBeSupported = provider.Status != ProviderStatus.Error;

            var hasSupportInstructions = new [] { ProviderStatus.NotInstalled, ProviderStatus.NeedsAttention, ProviderStatus.NotFound }.Contains(provider.Status);

            var hasErrorMessage = provider.Status == ProviderStatus.Unsupported;

            var result = new CameraType
            {
                Name = provider.Name,
                Status = provider.Status.GetDescription(),
                NeedsAttention = needsAttention,
                CanBeSupported = canBeSupported,
                HasSupportInstructions = hasSupportInstructions,
                HasErrorMessage = hasErrorMessage
            };
            // Only NotInstalled, NeedsAttention and NotFound copy support details; for other
            // statuses HowToSupport, InstallationItems and DownloadLink stay null.
            if (result.HasSupportInstructions)
            {
                result.HowToSupport = provider.StatusMessage;
                result.InstallationItems = provider.InstallationItems;
                result.DownloadLink = provider.DownloadLink;
            }
            // Unsupported is not in the support-instruction set, so StatusMessage lands in either
            // HowToSupport or ErrorMessage, never both.
            if (result.HasErrorMessage)
            {
                result.ErrorMessage = provider.StatusMessage;
            }
            return result;
        }

        public string Name { get; private set; }

        public string Status { get; private set; }

        public bool NeedsAttention { get; private set; }

        public bool CanBeSupported { get; private set; }

        public bool HasSupportInstructions { get; private set; }

        public string HowToSupport { get; private set; }

        public IEnumerable<string> InstallationItems { get; private set; }

        public bool HasInstallationItems
        {
            // The null check is needed because InstallationItems is left unset when there are no
            // support instructions.
            get { return InstallationItems != null && InstallationItems.Any(); }
        }

        public string DownloadLink { get; private set; }

        public bool HasDownloadLink
        {
            // An empty link counts as no link.
            get { return !string.IsNullOrEmpty(DownloadLink); }
        }

        public bool HasErrorMessage { get; private set; }

        public string ErrorMessage { get; private set; }
    }
}
