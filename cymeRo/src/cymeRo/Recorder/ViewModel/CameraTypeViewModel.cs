/*
 * Wraps one video source provider for display, copying its active flag and availability into
 * bindable properties that raise change notifications. The constructor fills every property
 * through Update before it subscribes to the provider's availability event. Each later event
 * queues Update on the main thread, so property writes after construction happen there. The enable
 * and disable commands both go through Toggle, which refreshes or releases the provider. After
 * that, Toggle either clears file operations once a reload is confirmed, or publishes a
 * device-list refresh event.
 */
using cymeRo.Base.VideoSource;
using cytaRia;
using zensaNix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using cymeRo.ViewModel;

namespace cymeRo.Recorder.ViewModel
{
    internal sealed class CameraTypeViewModel : ViewModelBase
    {
        private readonly VideoSourceHandle provider;
        private readonly DelegateCommand enableCommand;
        private readonly DelegateCommand disableCommand;
        /// <summary>
        /// Copied once in the constructor and never updated afterwards.
        /// </summary>
        private readonly string name;

        private bool isActive;
        private IEnumerable<string> installationItems;
        private string downloadLink;
        private string status;
        /// <summary>
        /// Null when the provider's availability is unknown.
        /// </summary>
        private bool? needsAttention;
        private bool hasErrorMessage;
        private string errorMessage;
        private bool canBeSupported;
        private bool hasSupportInstructions;
        private string howToSupport;

        public CameraTypeViewModel(VideoSourceHandle provider)
        {
            this.provider = provider;
            this.name = provider.Name;
            Update();
            provider.AddAvailabilityHandler(new EventHandler(Provider_AvailabilityUpdated));
            enableCommand = new DelegateCommand(() => Toggle(true), null);
            disableCommand = new DelegateCommand(() => Toggle(false), null);
        }

        public ICommand EnableCommand
        {
            get { return enableCommand; }
        }

        public ICommand DisableCommand
        {
            get { return disableCommand; }
        }

        public string Name
        {
            get { return name; }
        }

        public bool IsActive
        {
            get { return isActive; }
            set { SetPropertyValue(value, ref isActive, nameof(IsActive)); }
        }

        public IEnumerable<string> InstallationItems
        {
            get { return installationItems; }
            // Also raises a change for HasInstallationItems, since that property is derived from
            // this one.
            private set { SetPropertyValue(value, ref installationItems, nameof(InstallationItems), nameof(HasInstallationItems)); }
        }

        /// <summary>
        /// False for both a null and an empty sequence.
        /// </summary>
        public bool HasInstallationItems => InstallationItems != null && InstallationItems.Any();

        public string DownloadLink
        {
            get { return downloadLink; }
            private set { SetPropertyValue(value, ref downloadLink, nameof(DownloadLink), nameof(HasDownloadLink)); }
        }

        public bool HasDownloadLink => !string.IsNullOrEmpty(DownloadLink);

        public string Status
        {
            get { return status; }
            private set { SetPropertyValue(value, ref status, nameof(Status)); }
        }

        public bool? NeedsAttention
        {
            get { return needsAttention; }
            private set { SetPropertyValue(value, ref needsAttention, nameof(NeedsAttention)); }
        }

        public bool HasErrorMessage
        {
            get { return hasErrorMessage; }
            private set { SetPropertyValue(value, ref hasErrorMessage, nameof(HasErrorMessage)); }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
            private set { SetPropertyValue(value, ref errorMessage, nameof(ErrorMessage)); }
        }

        public bool CanBeSupported
        {
            get { return canBeSupported; }
            private set { SetPropertyValue(value, ref canBeSupported, nameof(CanBeSupported)); }
        }

        public bool HasSupportInstructions 
        {
            get { return hasSupportInstructions; }
            private set { SetPropertyValue(value, ref hasSupportInstructions, nameof(HasSupportInstructions)); }
        }

        public string HowToSupport 
        {
            get { return howToSupport; }
            private set { SetPropertyValue(value, ref howToSupport, nameof(HowToSupport)); }
        }

        private void Update()
        {
            IsActive = provider.IsActive;

            var availability = provider.GetAvailability();
            var reason = provider.GetAvailabilityDetail();
            // A known availability becomes its lowercased description; an unknown one uses the
            // unknown-status text.
            var statusString = availability.HasValue
                ? availability.GetDescription().ToLowerInvariant()
                : Strings.RecorderWindow_UpdateProviderStatusUnknown;
            // The prefix is added only when the chosen text is non-empty, so an empty description
            // leaves Status empty rather than holding a bare prefix.
            if (!string.IsNullOrEmpty(statusString))
            {
                statusString = Strings.RecorderWindow_UpdateProviderStatusPrefix + statusString;
            }
            Status = statusString;
            // True for Error or NotInstalled, false for any other known availability, and null
            // when availability is unknown.
            NeedsAttention = availability.HasValue
                ? availability.Value.In(
                    ProviderAvailability.Error,
                    ProviderAvailability.NotInstalled)
                : null;
            // A lifted comparison, so an unknown (null) availability counts as supportable. Only
            // an unsupported OS turns this off.
            CanBeSupported = availability != ProviderAvailability.NotSupportedForThisOsVersion;
            // Needs NotInstalled or WrongVersion together with a non-empty detail. For example,
            // WrongVersion with an empty detail gives false, which takes the else branch below and
            // clears the instructions, items and link.
            HasSupportInstructions = availability.HasValue
                && availability.Value.In(
                    ProviderAvailability.NotInstalled,
                    ProviderAvailability.WrongVersion)
                && !string.IsNullOrEmpty(reason);
            // Only an Error with a non-empty detail shows a message; the detail then doubles as
            // ErrorMessage below.
            HasErrorMessage = availability == ProviderAvailability.Error && !string.IsNullOrEmpty(reason);
            if (HasSupportInstructions)
            {
                HowToSupport = reason;
                InstallationItems = provider.InstallationItems;
                DownloadLink = provider.DownloadLink;
            }
            else
            {
                HowToSupport = null;
                // An empty sequence rather than null, so HasInstallationItems reads false without
                // a null check.
                InstallationItems = Enumerable.Empty<string>();
                DownloadLink = null;
            }
            ErrorMessage = HasErrorMessage ? reason : null;
        }

        private void Provider_AvailabilityUpdated(object sender, EventArgs e)
        {
            // The availability event may be raised off the UI thread, so the update is queued to
            // the main thread instead of run inline.
            ViewModelHelper.BeginInvokeOnMainThread(Update);
        }

        private void Toggle(bool enable)
        {
            // Stays false when disabling, so disabling always ends in the refresh-event branch.
            bool reloadingRequired = false;
            if (enable)
            {
                provider.Refresh(out reloadingRequired);
            }
            else
            {
                provider.ReleaseEnumerator();
            }
            // The confirmation dialog appears only when Refresh reported that reloading is
            // required. If the user declines, control falls through to the else branch and
            // publishes a device-list refresh instead of clearing.
            if (reloadingRequired
                && DialogHelpers.Confirm(ServiceLocator.GetRequiredService<IDialogService>(), LocalizedStrings3.LocalizedText022())
            )
            {
                var fileOperations = ServiceLocator.GetRequiredService<IFileOperations>();
                fileOperations.Clear();
            }
            else
            {
                var bus = ServiceLocator.GetRequiredService<EventBus>();
                bus.Publish(new DeviceListRefreshIsNeededEventArgs());
            }
        }
    }
}
