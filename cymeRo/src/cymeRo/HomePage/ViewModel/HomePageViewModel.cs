/*
 * Keeps the home page's list of recent records and drives camera enumeration and the record
 * command's availability. The recent list is loaded from RecordStorage, changed by event bus
 * messages for a new record, a removed file name or a rename pair, and saved after every change.
 * Device enumeration stays suspended until AppStartedEvent arrives. That event resumes
 * enumeration, schedules a delayed refresh, re-reads the records from their files and registers
 * for USB device notifications. Device refreshes are throttled by two shared timestamps, and the
 * remaining commands delegate to services fetched through ServiceLocator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using cytaRia;
using cymeRo.Recorder;
using cymeRo.Recorder.ViewModel;
using cymeRo.BusEvents;
using cymeRo.Records.ViewModel;
using cymeRo.ViewModel;
using zensaNix;

namespace cymeRo.HomePage.ViewModel
{
    class HomePageViewModel : ModuleViewModelBase, IDisposable
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof(HomePageViewModel));

        /// <summary>
        /// RecentRecords shows at most this many entries, while the stored list is trimmed to
        /// RECENT_RECORDS_MAX_NUMBER when a new record arrives.
        /// </summary>
        private static int RECENT_RECORDS_VISIBLE_NUMBER = 7;
        private static int RECENT_RECORDS_MAX_NUMBER = 20;
        /// <summary>
        /// Used both as the minimum gap after the last finished enumeration and as the wait before
        /// a scheduled refresh runs.
        /// </summary>
        private static readonly TimeSpan AUTO_REFRESH_DEVICES_DELAY = TimeSpan.FromSeconds(1.0);

        private bool appStarted = false;
        private string fileName;
        private readonly ObservableCollection<RecordViewModel> recentRecords;
        private readonly DelegateCommand mergeVideosCommand;

        /// <summary>
        /// Earliest UTC time a scheduled refresh may run; null means none is pending, and because
        /// `now &gt;= null` is false, RefreshDevicesOnScheduleAsync then does nothing.
        /// </summary>
        DateTime? refreshDevicesAtOrLater;
        /// <summary>
        /// Set when an enumeration finishes; while it is null, `now - null` is null and the
        /// throttle comparison is false, so the first schedule is never skipped.
        /// </summary>
        private DateTime? lastTimeDevicesRefreshedAt;
        private DeviceListViewModel devicesViewModel;
        private readonly DeviceNotificationListener usbDeviceObserver = new DeviceNotificationListener();
        private DelegateCommand recordCommand;
        private readonly DelegateCommand startDeviceManagerCommand;
        private readonly AddDeviceViewModel addDevice = new AddDeviceViewModel();
        private readonly IEnumerable<CameraTypeViewModel> cameraTypes;
        private bool isCameraTypesPanelExpanded;

        private readonly DelegateCommand showHelpCommand;
        private readonly DelegateCommand showEulaCommand;
        private readonly DelegateCommand showAboutBoxCommand;
        private readonly DelegateCommand showTraceWindowCommand;
        private readonly DelegateCommand openUrlCommand;
        private bool showRecentRecords = true;

        public HomePageViewModel()
        {
            // ToList creates each CameraTypeViewModel once, so every read of CameraTypes returns
            // the same instances.
            cameraTypes = VideoSourceProviderBundle.GetInstance().GetProviders()
                .Select(p => new CameraTypeViewModel(p))
                .ToList();

            // Executes Flush on the file operations service. It is enabled only with a device list
            // that has at least one enabled camera, compatible cameras and no device in error, and
            // it is re-queried from the DevicesViewModel setter and its PropertyChanged handler.
            recordCommand = new DelegateCommand(
                () => ServiceLocator.GetRequiredService<IFileOperations>().Flush(),
                () => DevicesViewModel != null &&
                    DevicesViewModel.EnabledCameras.Any() &&
                    DevicesViewModel.AreEnabledCamerasCompatible &&
                    !DevicesViewModel.IsSomeOfEnabledDevicesInErrorState);
            startDeviceManagerCommand = new DelegateCommand(StartDeviceManager);
            mergeVideosCommand = new DelegateCommand(MergeVideos);
            // The command parameter is cast to string and passed to DeleteFile; a non-null
            // parameter of another type throws InvalidCastException.
            showHelpCommand = new DelegateCommand(p => ServiceLocator.GetRequiredService<IFileOperations>().DeleteFile((string)p));
            showEulaCommand = new DelegateCommand(ShowEula);
            showAboutBoxCommand = new DelegateCommand(() => ServiceLocator.GetRequiredService<IFileOperations>().Refresh());
            openUrlCommand = new DelegateCommand(OpenUrl);
            showTraceWindowCommand = new DelegateCommand(() => ViewModelHelper.OpenView(new TraceWindowViewModel()));

            InitEventHandlers();
            recentRecords = RecordStorage.LoadRecords();
            InitCameraTypesPanel();
        }

        private void InitCameraTypesPanel()
        {
            var appInfo = ServiceLocator.GetService<IAppInfo>();
            // && binds tighter than ||, so the panel starts expanded for a debug build reported by
            // the app info service (when one is registered), or when any camera type's
            // NeedsAttention equals true.
            isCameraTypesPanelExpanded = appInfo != null && appInfo.IsDebugBuild() ||
                CameraTypes.Any(ct => ct.NeedsAttention == true);
        }

        public void Dispose()
        {
            // Only the USB listener is released here; bus subscriptions and the device list's
            // PropertyChanged handler remain attached.
            usbDeviceObserver.Dispose();
        }

        private void InitEventHandlers()
        {
            // Each Subscribe picks the OnBusEvent overload that matches its argument type.
            var eventBus = ServiceLocator.GetRequiredService<EventBus>();
            eventBus.Subscribe<RecordEventArgs>(OnBusEvent);
            eventBus.Subscribe<FileNameEventArgs>(OnBusEvent);
            eventBus.Subscribe<PairEventArgs>(OnBusEvent);
            eventBus.Subscribe<AppStartedEvent>(OnBusEvent);
        }

        private void OnBusEvent(AppStartedEvent args)
        {
            // Must be set before anything else, so that a device list assigned from now on is
            // refreshed rather than suspended.
            appStarted = true;
            AutoRefreshDevicesOnStartup();
            // Starts an async void refresh of every loaded record; it is not awaited, and it saves
            // the list once all records have been read.
            RefreshRecordsFromFilesAsync(recentRecords);

            var appHost = ServiceLocator.GetRequiredService<IAppHost>();
            usbDeviceObserver.AddDeviceChanged(UsbDeviceObserver_DeviceAddedOrRemoved);
            usbDeviceObserver.Register(appHost.GetMainWindow());
        }

        public string FileSelectorFilter
        {
            get
            {
                return ImageFileTypes.Default.FileDialogFilter;
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
                OnPropertyChanged("FileName");
            }
        }

        /// <summary>
        /// A FileName change marks that file read-only; IsActive turning true retries a pending
        /// scheduled refresh that was skipped while the page was inactive.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "FileName")
                OnFileNameChanged();
            else if (propertyName == "IsActive" && IsActive)
                RefreshDevicesOnScheduleAsync();
        }

        private void OnFileNameChanged()
        {
            ServiceLocator.GetRequiredService<IFileOperations>().SetReadOnly(fileName, true);
        }

        public bool ShowRecentRecords
        {
            get { return showRecentRecords; }
            set { SetPropertyValue(value, ref showRecentRecords, "ShowRecentRecords"); }
        }

        public IEnumerable<RecordViewModel> RecentRecords
        {
            // Lazy query re-run on each read: invalid files are filtered first, then up to seven
            // are taken, so with invalid entries near the front, later valid ones fill the seven
            // slots.
            get { return recentRecords.Where(r => r.FileIsValid).Take(RECENT_RECORDS_VISIBLE_NUMBER); }
        }

        public void RemoveRecentRecord(RecordViewModel record)
        {
            // Remove returns true while an equal item remains, so the loop drops every occurrence.
            while (recentRecords.Remove(record)) {}
            OnRecentRecordsUpdated();
        }

        public ICommand MergeVideosCommand
        {
            get { return mergeVideosCommand; }
        }

        /// <summary>
        /// The new record replaces any entry with the same file name (case-insensitive) and goes to
        /// the front; with 20 entries and no match the list reaches 21 and the oldest is dropped.
        /// The list is saved, then saved again after the record has been re-read from its file.
        /// </summary>
        private void OnBusEvent(RecordEventArgs args)
        {
            RemoveFileNameFromRecentRecords(args.Record.FileName);
            recentRecords.Insert(0, args.Record);
            while (recentRecords.Count > RECENT_RECORDS_MAX_NUMBER)
                recentRecords.RemoveAt(recentRecords.Count - 1);
            WindowsRecentFilesList.Add(args.Record.FileName);
            OnRecentRecordsUpdated();

            RefreshRecordsFromFilesAsync(new[] { args.Record });
        }

        private void OnBusEvent(FileNameEventArgs args)
        {
            RemoveFileNameFromRecentRecords(args.FileName);
            WindowsRecentFilesList.Remove(args.FileName);
            OnRecentRecordsUpdated();
        }

        private void RemoveFileNameFromRecentRecords(string fileName)
        {
            // The index advances only when nothing is removed, because RemoveAt shifts the next
            // item into position i.
            for (int i = 0; i < recentRecords.Count; )
            {
                if (string.Compare(recentRecords[i].FileName, fileName, StringComparison.InvariantCultureIgnoreCase) == 0)
                    recentRecords.RemoveAt(i);
                else
                    ++i;
            }
        }

        /// <summary>
        /// Treated as a rename from FirstText to SecondText. If no record matches the first name,
        /// nothing changes, including the Windows list. Otherwise entries for both names are
        /// removed, so an existing entry for the target name is dropped. The found object is
        /// renamed and reinserted at the front, with no trimming.
        /// </summary>
        void OnBusEvent(PairEventArgs args)
        {
            var record = recentRecords.FirstOrDefault(r => string.Compare(r.FileName, args.FirstText(), StringComparison.InvariantCultureIgnoreCase) == 0);
            if (record != null)
            {
                RemoveFileNameFromRecentRecords(args.FirstText());
                RemoveFileNameFromRecentRecords(args.SecondText());
                record.FileName = args.SecondText();
                recentRecords.Insert(0, record);
                WindowsRecentFilesList.Remove(args.FirstText());
                WindowsRecentFilesList.Add(args.SecondText());
                OnRecentRecordsUpdated();
            }
        }

        private void OnRecentRecordsUpdated()
        {
            // Every change is persisted before the view is told to re-read RecentRecords.
            RecordStorage.SaveRecords(recentRecords);
            OnPropertyChanged("RecentRecords");
        }

        /// <summary>
        /// Records are updated one after another, not in parallel, and the list is saved once after
        /// the last one.
        /// </summary>
        private async void RefreshRecordsFromFilesAsync(IEnumerable<RecordViewModel> records)
        {
            // Need ToArray(), otherwise the enumerable is not actually materialized and can affect the loop
            // if records are added to recentRecords list from the outside.
            var recordsArray = records.ToArray();
            for (int i = 0; i < recordsArray.Length; ++i)
                await recordsArray[i].UpdateFromFileAsync();
            recordsArray = null;
            OnRecentRecordsUpdated();
        }

        /// <summary>
        /// The continuation wraps the finished task's outcome and raises MergeVideosCompleted;
        /// ExecuteSynchronously runs it on the thread that completes the merge task.
        /// </summary>
        public void BeginMergeVideos(IEnumerable<string> inputFiles, string outputFile)
        {
            var viewModel = new MergeVideosViewModel(true);
            viewModel.AddInputFiles(inputFiles);
            viewModel.OutputFile = outputFile;
            viewModel.MergeAsync().ContinueWith(t => {
                var eventArgs = AsyncOperationCompletedEventArgs.FromTask(t);
                DelegateHelper.RaiseEvent(this, MergeVideosCompleted, eventArgs);
            }, TaskContinuationOptions.ExecuteSynchronously);
            ViewModelHelper.OpenView(viewModel, true);
        }

        public event EventHandler<AsyncOperationCompletedEventArgs> MergeVideosCompleted;

        private void MergeVideos()
        {
            // Opens an empty merge view, unlike BeginMergeVideos, which fills inputs and output
            // and reports completion.
            ViewModelHelper.OpenView(new MergeVideosViewModel(false), true);
        }

        public DeviceListViewModel DevicesViewModel
        {
            get { return devicesViewModel; }
            set
            {
                SetPropertyValue(value, ref devicesViewModel, "DevicesViewModel");
                recordCommand.InvalidateCanExecute();

                UpdateDisableAddDevice();
                // Before app start, a new device list is suspended, and
                // AutoRefreshDevicesOnStartup resumes it. Afterwards it is refreshed at once, but
                // only if the page is active and the refresh command allows it.
                if (value != null)
                {
                    value.PropertyChanged += DevicesViewModel_PropertyChanged;
                    if (appStarted)
                    {
                        if (IsActive && DevicesViewModel.RefreshAvailableDevicesCommand.CanExecute(null))
                            DevicesViewModel.RefreshAvailableDevicesCommand.Execute(null);
                    }
                    else
                    {
                        DevicesViewModel.SuspendEnumerateAvailableDevices();
                    }
                }
            }
        }

        public ICommand RecordCommand
        {
            get { return recordCommand; }
        }

        public ICommand StartDeviceManagerCommand
        {
            get { return startDeviceManagerCommand; }
        }

        /// <summary>
        /// If no device list is set yet, the setter handles it when one is assigned after start.
        /// </summary>
        private void AutoRefreshDevicesOnStartup()
        {
            // Create a background task that enumerates cameras. This is needed
            // for the case when only virtual cameras are shown right after app startup.
            if (DevicesViewModel != null)
            {
                DevicesViewModel.ResumeEnumerateAvailableDevices();
                ScheduleRefreshDevices();
            }
        }

        /// <summary>
        /// Example: an enumeration finished at 10:00:00.0 and a USB event at 10:00:00.4 gives 0.4 s
        /// &lt; 1 s, so it is skipped. At 10:00:02 the due time becomes 10:00:03 and the refresh
        /// runs after the wait. A later call during the wait pushes the due time back, so the
        /// earlier waiter finds `now` too early and only the last one refreshes.
        /// </summary>
        private async void ScheduleRefreshDevices()
        {
            if (DevicesViewModel?.IsUpdatingAvailableDevices == true)
                return;

            var now = DateTime.UtcNow;
            if (now - lastTimeDevicesRefreshedAt < AUTO_REFRESH_DEVICES_DELAY)
                return;

            refreshDevicesAtOrLater = DateTime.UtcNow + AUTO_REFRESH_DEVICES_DELAY;
            await Task.Delay(AUTO_REFRESH_DEVICES_DELAY);

            RefreshDevicesOnScheduleAsync();
        }

        /// <summary>
        /// When inactive, the due time is kept so the IsActive override can run it later. A null
        /// device list compares unequal to false, so nothing runs. The due time is cleared before
        /// awaiting so an overlapping call cannot start a second enumeration.
        /// </summary>
        private async void RefreshDevicesOnScheduleAsync()
        {
            if (IsActive)
            {
                var now = DateTime.UtcNow;
                if (now >= refreshDevicesAtOrLater &&
                    DevicesViewModel?.IsUpdatingAvailableDevices == false)
                {
                    refreshDevicesAtOrLater = null;
                    await DevicesViewModel.RefreshAvailableDevicesAsync();
                }
            }
        }


        /// <summary>
        /// Any property affecting the record command's condition re-queries it. When enumeration
        /// ends, the throttle restarts from that moment and any pending due time is dropped.
        /// </summary>
        private void DevicesViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsUpdatingAvailableDevices":
                case "SelectedCameras":
                case "EnabledDevices":
                case "EnabledCameras":
                case "AreEnabledCamerasCompatible":
                case "IsSomeOfEnabledDevicesInErrorState":
                    recordCommand.InvalidateCanExecute();
                    break;
            }

            if (e.PropertyName == "IsUpdatingAvailableDevices")
            {
                UpdateDisableAddDevice();

                if (!DevicesViewModel.IsUpdatingAvailableDevices)
                {
                    lastTimeDevicesRefreshedAt = DateTime.UtcNow;
                    refreshDevicesAtOrLater = null;
                }
            }
        }

        private void UpdateDisableAddDevice()
        {
            // Adding a device is blocked only while enumeration runs; a null device list leaves it
            // enabled.
            AddDevice.DisableAddDevice = DevicesViewModel?.IsUpdatingAvailableDevices == true;
        }

        private void UsbDeviceObserver_DeviceAddedOrRemoved(object sender, EventArgs e)
        {
            // The notification is marshalled so that scheduling, which reads and writes view-model
            // state, runs on the main thread.
            ViewModelHelper.BeginInvokeOnMainThread(ScheduleRefreshDevices);
        }

        private void StartDeviceManager()
        {
            try
            {
                // Requests elevation with the "runas" verb whenever IsNotAdmin is true. Any start
                // failure, such as declined elevation, is traced and answered with a beep instead
                // of being rethrown.
                var process = new Process()
                {
                    StartInfo = new ProcessStartInfo() { FileName = "devmgmt.msc" }
                };
                if (IsNotAdmin)
                    process.StartInfo.Verb = "runas";
                process.Start();
            }
            catch (Exception ex)
            {
                trace.Warning(ex, "Failed to start Device Manager");
                Console.Beep();
            }
        }

        public AddDeviceViewModel AddDevice { get { return addDevice; } }

        public IEnumerable<CameraTypeViewModel> CameraTypes
        {
            get { return cameraTypes; }
        }

        public bool IsCameraTypesPanelExpanded
        {
            get
            {
                return isCameraTypesPanelExpanded;
            }
            set
            {
                SetPropertyValue(value, ref isCameraTypesPanelExpanded, "IsCameraTypesPanelExpanded");
            }
        }

        public ICommand ShowHelpCommand
        {
            get { return showHelpCommand; }
        }

        public ICommand ShowEulaCommand
        {
            get { return showEulaCommand; }
        }

        public ICommand ShowAboutBoxCommand
        {
            get { return showAboutBoxCommand; }
        }

        /// <summary>
        /// Opens the log window.
        /// </summary>
        public ICommand ShowTraceWindowCommand
        {
            get { return showTraceWindowCommand; }
        }

        public ICommand OpenUrlCommand
        {
            get { return openUrlCommand; }
        }

        private void ShowEula()
        {
            var fileOperations = ServiceLocator.GetRequiredService<IFileOperations>();
            // The name obtained for "rtf" is passed to RemoveDirectory. Any exception is shown
            // through the dialog service's MoveFile with an "Error" title, or swallowed silently
            // when no dialog service is registered.
            var eulaFile = App.GetEulaFileName("rtf");

            try
            {
                fileOperations.RemoveDirectory(eulaFile);
            }
            catch (Exception exception)
            {
                var errorDialog = ServiceLocator.GetService<IDialogService>();
                if (errorDialog != null)
                {
                    errorDialog.MoveFile("Error", string.Format("EULA file has a wrong format. {0}", exception.Message));
                }
            }
        }

        private void OpenUrl(object param)
        {
            // The parameter must be a string holding an absolute URI; otherwise the Uri
            // constructor throws, and nothing here catches it.
            var url = new Uri((string)param);
            ServiceLocator.GetRequiredService<IFileOperations>().OpenUri(url);
        }

        public bool IsNotAdmin
        {
            // Evaluated on each read as the negation of IAppInfo.IsUpdateAvailable().
            get { return !ServiceLocator.GetRequiredService<IAppInfo>().IsUpdateAvailable(); }
        }

        public string VersionInformation
        {
            get { return ServiceLocator.GetRequiredService<IAppInfo>().GetVersion().ToString(); }
        }

        public ICommand CheckForUpdateCommand
        {
            get
            {
                // The handler is looked up on every read; without one, a shared unavailable
                // command is returned, and CheckForUpdateDisableReason reports the matching text.
                var autoUpdateHandler = ServiceLocator.GetService<AutoUpdateHandler>();
                return autoUpdateHandler == null ? DelegateCommand.UnavailableCommand : autoUpdateHandler.CheckForUpdateCommand;
            }
        }

        public string CheckForUpdateDisableReason
        {
            get { return ServiceLocator.GetService<AutoUpdateHandler>() == null ? "AutoUpdateHandler is unavailable." : null; }
        }

        public ICommand ConfirmUpdateInstallationCommand
        {
            get
            {
                var autoUpdateHandler = ServiceLocator.GetService<AutoUpdateHandler>();
                return autoUpdateHandler == null ? DelegateCommand.UnavailableCommand : autoUpdateHandler.ConfirmUpdateInstallationCommand;
            }
        }

        public override IEnumerable<string> ResourceNamesForRibbonTabs
        {
            get
            {
                // Iterator that yields a single resource name on each enumeration.
                yield return "ReleaseNotifications";
            }
        }
    }
}
