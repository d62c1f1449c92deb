using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using cytaRia;
using cymeRo.BusEvents;
using cymeRo.HomePage.ViewModel;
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
        private readonly HomePageViewModel homePage;
        private readonly RecorderViewModel recorder;
        private readonly VideoConverterViewModel videoConverter;
        private readonly CameraCalibration.ViewModel.CameraCalibrationViewModel cameraCalibration;
        private readonly Views.VideoSyncViewModel videoSync;

        public MainWindowViewModel()
        {
            // Each module is created here and listed in the stack; the first one listed is entered
            // first. The modules share the device list.
            homePage = new HomePageViewModel { DevicesViewModel = devices };
            recorder = new RecorderViewModel(devices);
            videoConverter = new VideoConverterViewModel();
            Player = new PlayerViewModel();
            // Named by namespace: the global CameraCalibrationViewModel (the video sync's camera parameters) would
            // take the plain name.
            cameraCalibration = new CameraCalibration.ViewModel.CameraCalibrationViewModel();
            videoSync = new Views.VideoSyncViewModel();
            moduleStack = new ModuleStack(homePage, recorder, Player, videoConverter, cameraCalibration, videoSync);
            moduleStack.AddActiveModuleChangedHandler((sender, e) => OnPropertyChanged(nameof(ActiveModule)));
            ActiveModule = (ModuleViewModelBase)moduleStack.Modules.FirstOrDefault();
        }

        public ReadOnlyCollection<IActivationState> Modules => moduleStack.Modules;

        public HomePageViewModel HomePage => homePage;

        public RecorderViewModel Recorder => recorder;

        public VideoConverterViewModel VideoConverter => videoConverter;

        public PlayerViewModel Player { get; }

        public CameraCalibration.ViewModel.CameraCalibrationViewModel CameraCalibration => cameraCalibration;

        public Views.VideoSyncViewModel VideoSync => videoSync;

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

        /// <summary>
        /// Shows a help document (the topic names it).
        /// </summary>
        public void DeleteFile(string topic)
        {
            ViewModelHelper.OpenView(HelpDocumentViewModel.CreateByName(topic));
        }

        /// <summary>
        /// Shows the about box: the program's name and version.
        /// </summary>
        public void Refresh()
        {
            var appInfo = ServiceLocator.GetRequiredService<IAppInfo>();
            ViewModelHelper.SafeShowMessage("About", appInfo.GetProductName() + " " + appInfo.GetVersion());
        }

        /// <summary>
        /// Shows the licence agreement (an RTF file); a file that isn't RTF throws.
        /// </summary>
        public void RemoveDirectory(string eulaFile)
        {
            var text = new RichTextBox { IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            using (var stream = File.OpenRead(eulaFile))
            {
                new TextRange(text.Document.ContentStart, text.Document.ContentEnd).Load(stream, DataFormats.Rtf);
            }
            new Window
            {
                Title = Path.GetFileNameWithoutExtension(eulaFile),
                Content = text,
                Width = 600,
                Height = 600,
                Owner = ServiceLocator.GetRequiredService<IWindowHost>().GetWindow()
            }.ShowDialog();
        }

        /// <summary>
        /// Renames a record to a name the user chooses; false when the user cancels.
        /// </summary>
        public bool DirectoryExists(string fileName)
        {
            var target = ServiceLocator.GetRequiredService<IDialogService>().CreatePrompt("Rename", fileName, ImageFileTypes.Default.FileDialogFilter);
            if (target == null || string.Equals(target.FileName, fileName, StringComparison.InvariantCultureIgnoreCase))
                return false;
            File.Move(fileName, target.FileName);
            ServiceLocator.GetRequiredService<EventBus>().Publish(new PairEventArgs(fileName, target.FileName));
            return true;
        }

        /// <summary>
        /// Deletes a record once the user confirms; false when the user declines.
        /// </summary>
        public bool FileExists(string fileName)
        {
            if (!ViewModelHelper.SafeAskConfirmation("Delete", string.Format("Delete {0}?", fileName)))
                return false;
            File.Delete(fileName);
            ServiceLocator.GetRequiredService<EventBus>().Publish(new FileNameEventArgs(fileName));
            return true;
        }

        /// <summary>
        /// Opens a record in the program the system opens its files with (the maker's other
        /// program).
        /// </summary>
        public void CreateDirectory(string fileName)
        {
            try
            {
                Process.Start(fileName);
            }
            catch (Win32Exception ex)
            {
                ViewModelHelper.SafeShowError("Open", ex.Message);
            }
        }

        /// <summary>
        /// Would run a device model's pairing again with administrator rights; no gyro provider asks
        /// for that (none calls the function the pairing wizard hands it), so it is never done.
        /// </summary>
        public bool IsLocked(string deviceModelName)
        {
            return false;
        }

        /// <summary>
        /// Enters the recorder (the home page's Record).
        /// </summary>
        public void Flush()
        {
            ActiveModule = recorder;
        }

        /// <summary>
        /// Restarts the program, after a camera type whose devices were already listed was
        /// switched on.
        /// </summary>
        public void Clear()
        {
            Process.Start(System.Reflection.Assembly.GetEntryAssembly().Location);
            ServiceLocator.GetRequiredService<IAppHost>().GetApplication().Shutdown();
        }

        /// <summary>
        /// Opens a web page in the browser.
        /// </summary>
        public void OpenUri(Uri uri)
        {
            Process.Start(uri.AbsoluteUri);
        }

        // The operations below have no caller.

        public void Close() => throw new NotImplementedException();

        public void Compact() => throw new NotImplementedException();

        #endregion
    }
}
