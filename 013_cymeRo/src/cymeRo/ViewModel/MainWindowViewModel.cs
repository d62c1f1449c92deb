using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using cytaRia;
using cymeRo.BusEvents;
using cymeRo.Recorder.ViewModel;
using cymeRo.Player.ViewModel;
using cymeRo.VideoConversion.ViewModel;
using zensaNix;
using zensaNix.PowerManagement;

namespace cymeRo.ViewModel
{
    /// <summary>
    /// View model of the main window. Holds the program's modules on the module stack: the first
    /// one is entered at the start, the top of the stack is the active module that the window
    /// shows. It is also the program's file operations service, which hands each operation on to
    /// its module.
    /// </summary>
    internal sealed class MainWindowViewModel : ViewModelBase, IDisposable, IFileOperations
    {
        private readonly ModuleStack moduleStack;
        private readonly DeviceListViewModel devices = new DeviceListViewModel();
        private readonly RecorderViewModel recorder;
        private readonly VideoConverterViewModel videoConverter;
        private readonly CameraCalibration.ViewModel.CameraCalibrationViewModel cameraCalibration;

        public MainWindowViewModel()
        {
            // Each module is created here and listed in the stack; the first one listed is entered
            // first. The modules share the device list.
            recorder = new RecorderViewModel(devices);
            videoConverter = new VideoConverterViewModel();
            Player = new PlayerViewModel();
            // Named by namespace: the global CameraCalibrationViewModel (the video sync's camera parameters) would
            // take the plain name.
            cameraCalibration = new CameraCalibration.ViewModel.CameraCalibrationViewModel();
            moduleStack = new ModuleStack(recorder, Player, videoConverter, cameraCalibration);
            moduleStack.AddActiveModuleChangedHandler((sender, e) => OnPropertyChanged(nameof(ActiveModule)));
            ActiveModule = (ModuleViewModelBase)moduleStack.Modules.FirstOrDefault();
        }

        public ReadOnlyCollection<IActivationState> Modules => moduleStack.Modules;

        public RecorderViewModel Recorder => recorder;

        public VideoConverterViewModel VideoConverter => videoConverter;

        public PlayerViewModel Player { get; }

        public CameraCalibration.ViewModel.CameraCalibrationViewModel CameraCalibration => cameraCalibration;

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

        #region IFileOperations

        /// <summary>
        /// Queues the conversion in the video converter, which becomes the active module.
        /// </summary>
        public ConversionTask CreateFile(string sourceFileName, string destinationFileName, int jpegCompressionQuality, bool allowGoingBackground)
        {
            ActiveModule = VideoConverter;
            return VideoConverter.BeginConvert(sourceFileName, destinationFileName, jpegCompressionQuality, allowGoingBackground);
        }

        /// <summary>
        /// Goes on with an exit that a busy module held back: the main window is asked to close
        /// again.
        /// </summary>
        public void Reset()
        {
            ServiceLocator.GetService<IAppHost>()?.GetMainWindow()?.Close();
        }

        /// <summary>
        /// Opens the recording in the player, which becomes the active module.
        /// </summary>
        public void SetReadOnly(string path, bool isReadOnly)
        {
            Player.OpenFile(path);
            ActiveModule = Player;
        }

        /// <summary>
        /// Shows the file in its folder.
        /// </summary>
        public void OpenFolder(string path)
        {
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }

        // The operations below hand on to modules that are not built yet.


        public void Flush() => throw new NotImplementedException(); // enters the recorder: [recorder]

        public void Clear() => throw new NotImplementedException(); // restarts the program after a camera type change: [recorder]

        public void DeleteFile(string path) => throw new NotImplementedException(); // shows a help topic: the home page

        public void Refresh() => throw new NotImplementedException(); // shows the about box: the home page

        public void RemoveDirectory(string path) => throw new NotImplementedException(); // shows the licence agreement: the home page

        public bool DirectoryExists(string path) => throw new NotImplementedException(); // renames a record: the records list

        public bool IsLocked(string path) => throw new NotImplementedException(); // whether a device model is in use: the home page's pairing

        public void OpenUri(Uri uri) => throw new NotImplementedException(); // opens a web page: the home page

        public void Close() => throw new NotImplementedException(); // no caller yet

        public void Compact() => throw new NotImplementedException(); // no caller yet

        public void CreateDirectory(string path) => throw new NotImplementedException(); // no caller yet

        public bool FileExists(string path) => throw new NotImplementedException(); // no caller yet

        #endregion
    }
}
