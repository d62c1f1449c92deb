/*
 * List entry for a video device model served by a particular provider. Adding it first checks the
 * provider's state. An inactive provider is refreshed, which may end the action with a prompt.
 * Missing availability and error states show a warning. A not-installed provider offers its
 * download link. In the remaining case the user is shown connection instructions.
 */
using System;
using System.Text;
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.Recorder;
using TaskDialogInterop;

namespace cymeRo.HomePage.ViewModel
{
    internal class AddVideoDeviceItemViewModel : AddDeviceItemViewModel
    {
        public AddVideoDeviceItemViewModel(VideoDeviceModelInfo deviceModel, VideoSourceHandle provider) : base(deviceModel)
        {
            isDepthSensor = deviceModel.SupportsDepth;
            this.provider = provider;
        }

        public bool IsDepthSensor => isDepthSensor;

        public override void AddDevice()
        {
            var uis = ServiceLocator.GetRequiredService<IDialogService>();
            var appCommands = ServiceLocator.GetRequiredService<IFileOperations>();

            var message = new StringBuilder();

            // The message text started here is reused below, so an inactive provider's notice
            // prefixes whatever message is shown later.
            if (!provider.IsActive)
            {
                provider.Refresh(out bool downloadMessage);

                message.AppendLine(String.Format(LocalizedStrings3.LocalizedText095(), provider.Name));
                message.AppendLine();

                // When the refresh reports a download is needed, the user is asked. On yes, the
                // file operations are cleared and nothing else happens; on no, the list is still
                // refreshed and the action ends.
                if (downloadMessage)
                {
                    message.Append(LocalizedStrings3.LocalizedText022());

                    if (DialogHelpers.AskQuestion(uis, message.ToString()))
                    {
                        appCommands.Clear();
                        return;
                    }
                }

                RefreshDeviceList();
                if (downloadMessage)
                    return;
            }

            var connectionAvailability = provider.GetAvailability();

            // No availability value at all is treated like an error state.
            if (!connectionAvailability.HasValue)
            {
                this.ShowErrorDialog(uis);
                return;
            }

            if (connectionAvailability == ProviderAvailability.NotInstalled)
            {
                FormatNotInstalledMessage(message);

                if (this.ShowNotInstalledDialog(uis, message.ToString()))
                    appCommands.OpenUri(new Uri(provider.DownloadLink));

                return;
            }

            // Availability values ordered above NotInstalled are error states; the rest fall
            // through to the connection instructions.
            if (connectionAvailability > ProviderAvailability.NotInstalled)
            {
                this.ShowErrorDialog(uis);
                return;
            }

            message.Append(this.GetConnectionInstruction());
            // The title is a resource prefix followed by the model name, the same title built by
            // both dialog methods below.
            uis.CopyFile(string.Concat(EncryptedResourceLoader.GetString(382324917), this.DeviceModel.Name),
                          message.ToString());
        }

        /// <summary>
        /// Falls back in order: the model's own instruction, then the provider's availability
        /// detail, then a generic localized text.
        /// </summary>
        private string GetConnectionInstruction()
        {
            var connectionInstruction = ((VideoDeviceModelInfo) this.DeviceModel).ConnectionInstruction;
            if (string.IsNullOrEmpty(connectionInstruction))
            {
                if (string.IsNullOrEmpty(provider.GetAvailabilityDetail()))
                    return LocalizedStrings3.LocalizedText023();
                return provider.GetAvailabilityDetail();
            }
            return connectionInstruction;
        }

        private void ShowErrorDialog(IDialogService uis)
        {
            var options = new TaskDialogOptions
            {
                Title = EncryptedResourceLoader.GetString(382324917) + this.DeviceModel.Name,
                MainInstruction = provider.GetAvailability()?.GetDescription(),
                Content = this.provider.GetAvailabilityDetail(),
                CommonButtons = TaskDialogCommonButtons.Close,
                MainIcon = VistaTaskDialogIcon.Warning,
            };

            uis.ShowTaskDialog(options);
        }

        /// <summary>
        /// Returns true only when a download link exists and the first custom button (index 0, the
        /// extra one shown only with a link) was chosen.
        /// </summary>
        private bool ShowNotInstalledDialog(IDialogService uis, string message)
        {
            var linkAvailable = !string.IsNullOrEmpty(provider.DownloadLink);

            var options = new TaskDialogOptions
            {
                Title = EncryptedResourceLoader.GetString(382324917) + this.DeviceModel.Name,
                MainInstruction = provider.GetAvailability().Value.GetDescription(),
                Content = message,
                ExpandedInfo = linkAvailable ? provider.DownloadLink : null,
                CustomButtons = linkAvailable ? new[] { EncryptedResourceLoader.GetString(382324938), EncryptedResourceLoader.GetString(382333961) } : new[] { EncryptedResourceLoader.GetString(382333961) },
            };

            var result = uis.ShowTaskDialog(options);
            if (linkAvailable)
                return result.CustomButtonResult == 0;
            return false;
        }

        /// <summary>
        /// The availability detail takes precedence; the link-based sentence is added only when
        /// there is no detail but a download link exists, and otherwise nothing is appended.
        /// </summary>
        private void FormatNotInstalledMessage(StringBuilder sb)
        {
            if (!String.IsNullOrEmpty(this.provider.GetAvailabilityDetail()))
                sb.Append(this.provider.GetAvailabilityDetail());
            else if (!String.IsNullOrEmpty(provider.DownloadLink))
                sb.AppendLine(EncryptedResourceLoader.GetString(382324944) + provider.Name + EncryptedResourceLoader.GetString(382314406));
        }

        private readonly VideoSourceHandle provider;

        private readonly bool isDepthSensor;
    }
}
