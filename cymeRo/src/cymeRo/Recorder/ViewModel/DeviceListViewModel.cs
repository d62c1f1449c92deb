/*
 * Keeps the recorder's list of cameras, gyro devices and microphones as view models.
 * RefreshAvailableDevicesAsync rebuilds the list from the video, gyro and sound source providers
 * on worker threads and publishes it on the dispatcher thread that created the instance. A refresh
 * starts from the refresh command or from a DeviceListRefreshIsNeededEventArgs event on the
 * EventBus, and while one runs, other callers wait on a reset event. Other code can hold
 * enumeration off with paired Suspend/Resume calls. Filtered views such as enabled devices and
 * cameras are computed from the current array, and their change notifications follow array
 * replacement and per-device enabled or error changes.
 */
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.Microphone;
using zensaNix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using cymeRo.Base.GyroSource;
using cymeRo.Base.SoundSource;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// Devices list representation.
    /// </summary>
    internal class DeviceListViewModel : ViewModelBase, IDisposable
    {
        #region Static Fields

        private static readonly TraceWriter trace = new TraceWriter(typeof(DeviceListViewModel));
        /// <summary>
        /// Static, so one lock is shared by every instance; it guards the suspend counter and
        /// resume event, and the filtered reads of availableDevices.
        /// </summary>
        private static readonly object syncRoot = new object();

        #endregion




        #region Fields

        /// <summary>
        /// Captured in the constructor, so the instance must be created on the thread whose
        /// dispatcher later checks access in the properties and in SetNewDeviceViewModels.
        /// </summary>
        private readonly Dispatcher dispatcherSync;

        private readonly EventBus.Subscription<DeviceListRefreshIsNeededEventArgs> deviceListRefreshIsNeededSubscription;



        /// <summary>
        /// Starts empty so the filters and the unhook loop in SetNewDeviceViewModels work before
        /// the first refresh; it is replaced as a whole, not edited in place.
        /// </summary>
        private IDeviceViewModel[] availableDevices = new IDeviceViewModel[0];

        /// <summary>
        /// Non-signaled while a refresh runs; set in the finally block so waiters resume whether
        /// the refresh succeeded, timed out or threw.
        /// </summary>
        private readonly ManualResetEvent updatedAvailableDevices = new ManualResetEvent(false);
        bool isUpdatingAvailableDevices;


        /// <summary>
        /// Starts signaled, meaning enumeration is allowed; it is reset while
        /// suspendEnumerateAvailableDevicesCount is above zero.
        /// </summary>
        private ManualResetEvent resumeEnumerateAvailableDevicesEvent = new ManualResetEvent(true);
        private int suspendEnumerateAvailableDevicesCount;




        private readonly DelegateCommand refreshAvailableDevicesCommand;
        #endregion

        #region Init and Dispose

        public DeviceListViewModel()
        {
            this.dispatcherSync = Dispatcher.CurrentDispatcher;


            // CanExecute is false during a refresh; the IsUpdatingAvailableDevices setter calls
            // InvalidateCanExecute so the UI re-queries it.
            this.refreshAvailableDevicesCommand = new DelegateCommand(async () => await this.RefreshAvailableDevicesAsync(), () => !this.IsUpdatingAvailableDevices);

            EventBus eventBus = ServiceLocator.GetRequiredService<EventBus>();
            // The subscription is kept so Dispose can remove it from the bus.
            this.deviceListRefreshIsNeededSubscription = eventBus.Subscribe<DeviceListRefreshIsNeededEventArgs>(OnDeviceListRefreshIsNeeded);
        }

        public void Dispose()
        {
            var eventBus = ServiceLocator.GetRequiredService<EventBus>();
            eventBus.Unsubscribe(this.deviceListRefreshIsNeededSubscription);
            this.resumeEnumerateAvailableDevicesEvent.Dispose();
            this.updatedAvailableDevices.Dispose();
        }

        #endregion

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // GyroToggleStartStopShortcuts is derived from EnabledGyroDevices, so its notification
            // is chained onto that one.
            if (propertyName == nameof(this.EnabledGyroDevices))
            {
                this.OnPropertyChanged(nameof(this.GyroToggleStartStopShortcuts));
            }
        }

        #region Private Methods

        /// <summary>
        /// Waits for any running refresh to finish and then always starts a new one, so a request
        /// arriving mid-enumeration is not absorbed by the older pass; IsUpdatingAvailableDevices
        /// checks dispatcher access, so the bus must call this on that thread.
        /// </summary>
        private async void OnDeviceListRefreshIsNeeded(DeviceListRefreshIsNeededEventArgs args)
        {
            if (this.IsUpdatingAvailableDevices)
                await this.updatedAvailableDevices.WaitOneAsync();

            await this.RefreshAvailableDevicesAsync();
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Collection of received available devices. Note: To get exact <see cref="CameraViewModel"/> collection use <see cref="AvailableCameras"/>.
        /// </summary>
        public IEnumerable<IDeviceViewModel> AvailableDevices
        {
            get
            {
                this.dispatcherSync.VerifyAccess();
                return this.availableDevices;
            }
            private set
            {
                this.dispatcherSync.VerifyAccess();

                // ToArray stores a snapshot, so later changes to the passed sequence do not reach
                // the list.
                this.SetPropertyValue(value.ToArray(), ref this.availableDevices);

                // These properties are all computed from availableDevices, so each is announced
                // when the array is replaced.
                this.OnPropertiesChanged(nameof(this.IsSomeOfEnabledDevicesInErrorState),
                                         nameof(this.EnabledDevices),
                                         nameof(this.AvailableCameras),
                                         nameof(this.EnabledCameras),
                                         nameof(this.AreEnabledCamerasCompatible),
                                         nameof(this.AvailableGyroDevices),
                                         nameof(this.EnabledGyroDevices),
                                         nameof(this.AvailableMicrophones),
                                         nameof(this.AreAnyMicrophonesAvailable));
            }
        }

        public IEnumerable<CameraViewModel> AvailableCameras
        {
            get
            {
                lock (syncRoot)
                {
                    // OfType binds to the array held at the time of the call; a later refresh does
                    // not change an enumerable already returned.
                    return this.availableDevices.OfType<CameraViewModel>();
                }
            }
        }

        public IEnumerable<GyroDeviceViewModel> AvailableGyroDevices
        {
            get
            {
                lock (syncRoot)
                {
                    return this.availableDevices.OfType<GyroDeviceViewModel>();
                }
            }
        }
        public IEnumerable<MicrophoneViewModel> AvailableMicrophones
        {
            get
            {
                this.dispatcherSync.VerifyAccess();

                lock (syncRoot)
                {
                    return this.availableDevices.OfType<MicrophoneViewModel>();
                }
            }
        }

        public bool AreAnyMicrophonesAvailable => this.AvailableMicrophones.Any();

        public bool IsUpdatingAvailableDevices
        {
            get
            {
                this.dispatcherSync.VerifyAccess();
                return this.isUpdatingAvailableDevices;
            }
            private set
            {
                this.dispatcherSync.VerifyAccess();

                var oldValue = value;
                this.SetPropertyValue(oldValue, ref this.isUpdatingAvailableDevices);

                // Re-evaluates the command's CanExecute, which reads this flag.
                this.refreshAvailableDevicesCommand.InvalidateCanExecute();
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Any thread. Thread-safe.
        /// </summary>
        public void SuspendEnumerateAvailableDevices()
        {
            lock (syncRoot)
            {
                this.resumeEnumerateAvailableDevicesEvent.Reset();
                // Calls nest: two Suspend calls need two Resume calls before enumeration is
                // allowed again.
                this.suspendEnumerateAvailableDevicesCount++;
            }
        }

        /// <summary>
        /// Any thread. Thread-safe.
        /// </summary>
        public void ResumeEnumerateAvailableDevices()
        {
            lock (syncRoot)
            {
                // Extra Resume calls do not drive the count below zero. Example: Suspend, Suspend,
                // Resume leaves count 1 and the event reset; a second Resume gives 0 and sets it.
                if (this.suspendEnumerateAvailableDevicesCount > 0)
                {
                    this.suspendEnumerateAvailableDevicesCount--;
                }

                if (this.suspendEnumerateAvailableDevicesCount == 0)
                {
                    this.resumeEnumerateAvailableDevicesEvent.Set();
                }
            }
        }

        public ICommand RefreshAvailableDevicesCommand => this.refreshAvailableDevicesCommand;

        public async Task RefreshAvailableDevicesAsync()
        {
            // A concurrent caller only waits for the running refresh to finish and does no
            // enumeration of its own.
            if (IsUpdatingAvailableDevices)
            {
                await this.updatedAvailableDevices.WaitOneAsync();
                return;
            }

            // The flag is set before the event is reset, so a caller that sees the flag true waits
            // on an event already reset.
            this.IsUpdatingAvailableDevices = true;
            this.updatedAvailableDevices.Reset();

            try
            {
	            try
	            {
					//wait for resuming of enumeration
		            if (!await this.resumeEnumerateAvailableDevicesEvent.WaitOneAsync(TimeSpan.FromSeconds(5)))
			            return;


					// Each provider runs on the thread pool in turn. When started from the
					// dispatcher thread, each await resumes there, as the VerifyAccess calls in
					// SetNewDeviceViewModels require.
					var videoSources = await Task.Run(() => VideoSourceProviderBundle.GetInstance().GetActiveSources());
		            var gyroSources = await Task.Run(() => GyroSourceProviderBundle.GetInstance().EnumerateGyroSources());
		            var microphoneSources = await Task.Run(() => SoundSourceProvider.Instance.Enumerate());

		            // The order is cameras, then gyro devices, then microphones; ToArray creates
		            // each view model once, so the handlers hooked later are on the same objects
		            // that get published.
		            var deviceViewModels = videoSources.Select(vs => new CameraViewModel(vs)).Cast<IDeviceViewModel>()
													   .Concat(gyroSources.Select(gs => new GyroDeviceViewModel(gs)))
													   .Concat(microphoneSources.Select(ss => new MicrophoneViewModel(ss)))
													   .ToArray();

                    this.SetNewDeviceViewModels(deviceViewModels);
                }
                catch (Exception exc)
                {
                    // Any failure in enumeration or view-model creation reaches the caller wrapped
                    // in this exception.
                    throw new Exception("Unable to refresh available devices.", exc);
                }
            }
            finally
            {
                this.updatedAvailableDevices.Set();
                this.IsUpdatingAvailableDevices = false;
            }
        }

        /// <summary>
        /// Old view models are unhooked and disposed before the new ones are hooked and published,
        /// so handlers never fire from a discarded device.
        /// </summary>
        private void SetNewDeviceViewModels(IEnumerable<IDeviceViewModel> deviceViewModels)
        {
            foreach (var deviceViewModel in this.AvailableDevices)
            {
                deviceViewModel.IsErrorStatusChanged -= OnDeviceIsErrorStatusChanged;

                deviceViewModel.IsEnabledChanged -= this.OnDeviceIsEnabledChanged;

                if (deviceViewModel is IDisposable)
                {
                    ((IDisposable)deviceViewModel).Dispose();
                }
            }

            foreach (var deviceViewModel in deviceViewModels)
            {
                deviceViewModel.IsEnabledChanged += this.OnDeviceIsEnabledChanged;

                deviceViewModel.IsErrorStatusChanged += OnDeviceIsErrorStatusChanged;
            }

            this.AvailableDevices = deviceViewModels;
        }
        #endregion

        #region Device settings

        public IEnumerable<IDeviceViewModel> EnabledDevices
        {
            get
            {
                // Only cameras and gyro devices count here; microphones are left out, so their
                // error state does not affect IsSomeOfEnabledDevicesInErrorState.
                return this.EnabledCameras.Cast<IDeviceViewModel>()
                                          .Concat(this.EnabledGyroDevices);

            }
        }

        public IEnumerable<CameraViewModel> EnabledCameras => this.AvailableCameras.Where(c => c.IsEnabled);

        public bool AreEnabledCamerasCompatible
        {
            get
            {
				// With no enabled cameras there is nothing to reconcile, so the set counts as
				// compatible.
				if (!this.EnabledCameras.Any())
                    return true;


	            //Check video sources compatibility
	            return VideoModeSelector.GetCompoundModes(this.EnabledCameras.Select(c => c.Source)).Any();
            }
        }

	    public bool IsSomeOfEnabledDevicesInErrorState => this.EnabledDevices.Any(d => d.IsErrorStatus);


        #endregion

        #region User device settings

        /// <summary>
        /// Applies a saved selection. The first pass disables enabled devices not in deviceIds, the
        /// second enables listed ones, and the third numbers screen devices in list order. Example:
        /// ids [b, a] with a and c enabled gives c disabled, b enabled, b.Index 0 and a.Index 1.
        /// </summary>
        public void EnableDevicesByIds(IEnumerable<string> deviceIds)
        {
            foreach (var device in this.AvailableDevices)
            {
                if (!device.IsEnabled)
                    continue;


                if (!deviceIds.Contains(device.Source.DevicePath))
                    device.IsEnabled = false;
            }

            foreach (var device in this.AvailableDevices)
            {
                if (!device.IsEnabled && deviceIds.Contains(device.Source.DevicePath))
                    device.IsEnabled = true;
            }

	        int deviceIndex = 0;
            foreach (string id in deviceIds)
            {
                // Ids with no matching device, or devices without a screen, are skipped and use no
                // index; SingleOrDefault throws if two devices share one DevicePath.
                if (this.AvailableDevices.SingleOrDefault(d => d.Source.DevicePath == id) is IDeviceWithScreenViewModel device)
                {
                    device.Index = deviceIndex;
                    deviceIndex++;
                }
            }
        }

		//Device settings
		private void OnDeviceIsErrorStatusChanged(object sender, EventArgs e)
        {
            // Raised for any device, enabled or not, since the property filters to enabled devices
            // itself.
            this.OnPropertyChanged(nameof(this.IsSomeOfEnabledDevicesInErrorState));
        }

        private void OnDeviceIsEnabledChanged(object sender, EventArgs e)
        {
            // These two depend on every device type; the type-specific notifications below are
            // raised only for the kind of sender.
            this.OnPropertiesChanged(nameof(this.EnabledDevices), nameof(this.IsSomeOfEnabledDevicesInErrorState));

            if (sender is CameraViewModel)
            {
                this.OnPropertiesChanged(nameof(this.EnabledCameras),
                                         nameof(this.AreEnabledCamerasCompatible));
            }
            else if (sender is GyroDeviceViewModel)
            {
                this.OnPropertyChanged(nameof(this.EnabledGyroDevices));
            }
        }
        #endregion

		#region Gyro

        public IEnumerable<GyroDeviceViewModel> EnabledGyroDevices => this.AvailableGyroDevices.Where(gd => gd.IsEnabled);

        public string GyroToggleStartStopShortcuts
        {
            get
            {
                string result = string.Empty;
                // Each entry begins with a line break, so a non-empty result starts with one.
                // Distinct drops repeated model-and-shortcut lines, and the result is empty when
                // no enabled gyro device has a shortcut.
                foreach (var gd in this.EnabledGyroDevices.Where(d => !string.IsNullOrEmpty(d.Source.ToggleStartStopShortcut)).Select(d => Environment.NewLine + d.ModelName + ": " + d.Source.ToggleStartStopShortcut).Distinct())
                    result += gd;

                return result;
            }
        }
        #endregion
    }
}
