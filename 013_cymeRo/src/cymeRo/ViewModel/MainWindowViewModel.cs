using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using cytaRia;
using cymeRo.BusEvents;
using cymeRo.Recorder.ViewModel;
using zensaNix;
using zensaNix.PowerManagement;

namespace cymeRo.ViewModel
{
    /// <summary>
    /// View model of the main window. Holds the program's modules on the module stack: the first
    /// one is entered at the start, the top of the stack is the active module that the window
    /// shows.
    /// </summary>
    internal sealed class MainWindowViewModel : ViewModelBase, IDisposable
    {
        private readonly ModuleStack moduleStack;
        private readonly DeviceListViewModel devices = new DeviceListViewModel();
        private readonly RecorderViewModel recorder;

        public MainWindowViewModel()
        {
            // Each module is created here and listed in the stack; the first one listed is entered
            // first. The modules share the device list.
            recorder = new RecorderViewModel(devices);
            moduleStack = new ModuleStack(recorder);
            moduleStack.AddActiveModuleChangedHandler((sender, e) => OnPropertyChanged(nameof(ActiveModule)));
            ActiveModule = (ModuleViewModelBase)moduleStack.Modules.FirstOrDefault();
        }

        public ReadOnlyCollection<IActivationState> Modules => moduleStack.Modules;

        public RecorderViewModel Recorder => recorder;

        /// <summary>
        /// Setting a module that is on the stack unwinds back to it; any other module is entered
        /// on top, suspending the current one.
        /// </summary>
        public ModuleViewModelBase ActiveModule
        {
            get { return (ModuleViewModelBase)moduleStack.ActiveModule; }
            set { moduleStack.ActiveModule = value; }
        }

        /// <summary>
        /// Leaves the active module for the one below it; the first module is never left.
        /// </summary>
        public void CloseActiveModule()
        {
            moduleStack.Pop(false);
        }

        /// <summary>
        /// Asks the exiting-event subscribers; any of them can cancel the exit.
        /// </summary>
        public bool ConfirmClose()
        {
            var args = new ExitingEventArgs();
            ServiceLocator.GetService<EventBus>()?.Publish(args);
            return !args.Cancel;
        }

        public Denies GetCurrentPowerManagementDenies()
        {
            return ActiveModule?.GetCurrentPowerManagementDenies() ?? Denies.None;
        }

        /// <summary>
        /// Nothing dropped on the main window is taken.
        /// </summary>
        public bool OnDragEnter(IDataObject data)
        {
            return false;
        }

        public bool OnDragOver(IDataObject data)
        {
            return false;
        }

        public bool OnDrop(IDataObject data)
        {
            return false;
        }

        public bool OnDragLeave(IDataObject data)
        {
            return false;
        }

        public void Dispose()
        {
            DisposableHelper.SafeDispose(Modules.ToArray());
            devices.Dispose();
        }
    }
}
