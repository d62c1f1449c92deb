using System.Linq;
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.VideoSource;

namespace RecorderViews
{
    /// <summary>
    /// A view model for the status of a video source provider.
    /// </summary>
    internal sealed class ProviderStatusItem
    {
        /// <summary>
        /// Creates an item for the specified provider.
        /// </summary>
        /// <param name="provider">The provider.</param>
        /// <returns>A view model for the specified provider.</returns>
        public static ProviderStatusItem FromProvider(IVideoSourceProvider provider)
        {
            // Flags are derived from one Status read. Failed and NotStarted need attention, only
            // Warning is disabled, and only Failed counts as an error.
            var result = new ProviderStatusItem
            {
                Name = provider.Name,
                Status = provider.Status.GetDescription(),
                NeedsAttention = new[] { ProviderStatus.Failed, ProviderStatus.NotStarted }.Contains(provider.Status),
                IsEnabled = provider.Status != ProviderStatus.Warning,
                ShowDetails = new[] { ProviderStatus.Working, ProviderStatus.NotStarted, ProviderStatus.NotInstalled }.Contains(provider.Status),
                HasError = provider.Status == ProviderStatus.Failed,
            };
            // Details are copied only for Working, NotStarted and NotInstalled. Otherwise they
            // stay null, so HasInstallationItems and HasDownloadLink are false.
            if (result.ShowDetails)
            {
                result.StatusMessage = provider.StatusMessage;
                result.InstallationItems = provider.InstallationItems;
                result.DownloadLink = provider.DownloadLink;
            }

            // Failed is not among the detail states, so its message appears only as ErrorMessage
            // and StatusMessage stays null.
            if (result.HasError) result.ErrorMessage = provider.StatusMessage;
            return result;
        }

        #region Properties

        public string Name { get; private set; }

        public string Status { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this provider needs attention.
        /// </summary>
        public bool NeedsAttention { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is enabled.
        /// </summary>
        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the details are shown.
        /// </summary>
        public bool ShowDetails { get; private set; }

        /// <summary>
        /// Gets the status message.
        /// </summary>
        public string StatusMessage { get; private set; }

        /// <summary>
        /// Gets the installation items.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> InstallationItems { get; private set; }

        /// <summary>
        /// Gets a value indicating whether any installation items exist.
        /// </summary>
        public bool HasInstallationItems
        {
            // Both a null and an empty sequence give false.
            get { return this.InstallationItems != null && this.InstallationItems.Any(); }
        }

        /// <summary>
        /// Gets the download link.
        /// </summary>
        public string DownloadLink { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [has download link].
        /// </summary>
        public bool HasDownloadLink
        {
            get
            {
                // An empty string counts as no link, the same as null.
                return !string.IsNullOrEmpty(this.DownloadLink);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has an error.
        /// </summary>
        public bool HasError { get; private set; }

        /// <summary>
        /// Gets the error message.
        /// </summary>
        public string ErrorMessage { get; private set; }
        #endregion

    }
}
