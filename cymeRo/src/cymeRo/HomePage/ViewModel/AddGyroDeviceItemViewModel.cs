/*
 * List entry for a motion controller that is added through pairing. Adding opens a modal pairing
 * wizard for the entry's provider, and the device list is refreshed when the wizard completes.
 */
using cytaRia;
using cymeRo.Base;
using cymeRo.Base.GyroSource;
using cymeRo.Recorder;
using cymeRo.Recorder.ViewModel;
using cymeRo.ViewModel;

namespace cymeRo.HomePage.ViewModel
{
    internal class AddGyroDeviceItemViewModel : AddDeviceItemViewModel
    {
        public AddGyroDeviceItemViewModel(IGyroSourceProvider provider) : base(provider.SupportedDevice)
        {
            this.provider = provider;
        }

        public override void AddDevice()
        {
            var appCommands = ServiceLocator.GetRequiredService<IFileOperations>();

            // The wizard gets a callback rather than a value, so it can query the lock state for
            // this model name whenever it needs to.
            var pws = new PairingWizardViewModel(provider, () => appCommands.IsLocked(this.DeviceModel.Name));

            // The refresh runs on every Completed event, whatever the wizard's outcome.
            pws.Completed += (a, _) => RefreshDeviceList();

            ViewModelHelper.OpenView(pws, true);
        }

        private readonly IGyroSourceProvider provider;
    }
}
