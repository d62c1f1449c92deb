/*
 * Runs the slave side of a distributed recording. It advertises this node on the selected network
 * adapter, hosts the service a master calls through ISlaveNode, and tracks progress in a nullable
 * SlaveStatus whose setter derives the UI flags. StartAdvertising sets up the host and the
 * advertiser. A master then calls Connect to reach Ready, and from Ready it can evaluate the
 * background, run PrepareRecording, StartRecording, PrepareBroadcast and GetRecordingResult, open
 * a file transfer, or enter live mode. Recorder and network callbacks may arrive on other threads,
 * so most state changes are posted to the main thread. The last recording's outcome is held in
 * fields until the master reads it.
 */
using cymeRo.Base.Statistics;
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.Communication;
using cymeRo.Communication.Distributed;
using cymeRo.Communication.Distributed.MainOperations;
using cymeRo.Recorder.Managers;
using zalleLixDepthSensorCalibration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using cymeRo.ViewModel;
using System.ComponentModel;
using System.Net;
using System.IO;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// View model for slave mode; the master drives its state machine through the explicit
    /// ISlaveNode members further down.
    /// </summary>
    class SlaveModeViewModel : LiveAndSlaveModeViewModelBase, ISlaveNode
    {
        readonly RecordingSession3 recorderManager;
        readonly BundleSourceController backgroundManager;
        readonly ILiveModeManager liveModeManager;
        SlaveServiceHost slaveServer;
        DiscoveryClient<SlaveInfo> slaveAdvertiser;
        FileTransferHost fileTransferServer;
        /// <summary>
        /// Exists only while a background evaluation started by GetTimeShift is running;
        /// ResetBackground uses its presence to choose between cancelling that run and resetting
        /// the session directly.
        /// </summary>
        CancellationTokenSource bgCancel;
        /// <summary>
        /// The three lastRecording fields are written by the recorder callbacks or by a failed
        /// start in PrepareForRecoring, and are handed out and cleared once by GetRecordingResult.
        /// </summary>
        string lastRecordingFullPathName;
        VideoRecordStatistics lastRecordingStatistics;
        Exception lastRecordingError;
        /// <summary>
        /// Starts as NullObject so the property setter and UpdateIsReady can use it without null
        /// checks.
        /// </summary>
        FileTransferServerViewModel fileTransferServerViewModel = FileTransferServerViewModel.NullObject;

        /// <summary>
        /// Subscribes to the recorder's failed and stopped events and to live-mode changes; OnExit
        /// removes the same handlers, so these subscriptions stay until an exit is confirmed.
        /// </summary>
        public SlaveModeViewModel(RecordingSession3 recorderManager, BundleSourceController backgroundManager,
            ILiveModeManager liveModeManager)
        {
            this.recorderManager = recorderManager;
            recorderManager.AddRecordingFailed(recorderManager_ErrorRecording);
            recorderManager.AddRecordingStopped(recorderManager_StoppedRecording);

            this.backgroundManager = backgroundManager;

            this.liveModeManager = liveModeManager;
            liveModeManager.IsInLiveModeChanged += liveModeManager_IsInLiveModeChanged;
        }

        static readonly TraceWriter trace = new TraceWriter(typeof(SlaveModeViewModel));

        /// <summary>
        /// Returns false and leaves everything running when the user declines; with silentUI the
        /// confirmation is skipped and exit stays true.
        /// </summary>
        protected override bool OnExit(bool silentUI = false)
        {
            bool exit = true;

            // An active recording takes priority: the file transfer check only runs when nothing
            // is recording, so at most one confirmation is shown.
            if (IsRecording)
            {
                if (!silentUI)
                    exit = ViewModelHelper.SafeAskConfirmation(LocalizedStrings3.LocalizedText073(),
                            LocalizedStrings3.LocalizedText038(), true);

                if (exit)
                    recorderManager.StopRecording();
            }
            else if (this.FileTransferServerViewModel.IsOpened)
            {
                if (!silentUI)
                    exit = ViewModelHelper.SafeAskConfirmation(LocalizedStrings3.LocalizedText073(),
                            LocalizedStrings3.LocalizedText039(), true);

                if (exit)
                    StopFileTransferServer();
            }

            // Full teardown and handler removal happen only when exit is confirmed, whichever
            // branch ran before.
            if (exit)
            {
                StopAll();
                LastConnectionLost = false;
                recorderManager.RemoveRecordingFailed(recorderManager_ErrorRecording);
                recorderManager.RemoveRecordingStopped(recorderManager_StoppedRecording);

                liveModeManager.IsInLiveModeChanged -= liveModeManager_IsInLiveModeChanged;
            }

            return exit;
        }

        #region Status



        /// <summary>
        /// Null means slave mode is not started (no host, no advertiser); CanNotStart is true
        /// exactly in that case.
        /// </summary>
        SlaveStatus? status;
        public SlaveStatus? Status
        {
            get { return status; }

            private set
            {
                // Derived flags are recomputed only when the value actually changes. For example,
                // setting RecordingPrepared yields IsRecording true, IsAdvertising false and
                // CanChangeNetworkAdapter false.
                if (SetPropertyValue(value, ref status, "Status"))
                {
                    // The adapter may only be changed while idle or while advertising and waiting
                    // for a master.
                    CanChangeNetworkAdapter = Status == null || Status == SlaveStatus.NotConnected;
                    CanNotStart = !Status.HasValue;
                    IsAdvertising = Status == SlaveStatus.NotConnected;
                    IsEvaluatingBackground = (Status == SlaveStatus.EvaluatingBackground);
                    // Readiness also depends on the file transfer session, so UpdateIsReady is
                    // called again from FileTransferServerViewModel_PropertyChanged.
                    UpdateIsReady();
                    IsRecording = (Status == SlaveStatus.RecordingPrepared ||
                        Status == SlaveStatus.Recording || Status == SlaveStatus.RecordingStopping);
                }
            }
        }

        bool isEvaluatingBackground;
        public bool IsEvaluatingBackground
        {
            get { return isEvaluatingBackground; }

            private set
            {
                SetPropertyValue(value, ref isEvaluatingBackground, "IsEvaluatingBackground");
            }
        }

        /// <summary>
        /// True only in Ready status while no file transfer session is open.
        /// </summary>
        void UpdateIsReady()
        {
            IsReady = (Status == SlaveStatus.Ready) && !FileTransferServerViewModel.IsOpened;
        }

        public FileTransferServerViewModel FileTransferServerViewModel
        {
            get { return fileTransferServerViewModel; }
            private set
            {
                // Keeps the previous instance because SetPropertyValue overwrites the field before
                // the old one can be detached.
                var oldValue = fileTransferServerViewModel;
                if (SetPropertyValue(value, ref fileTransferServerViewModel, "FileTransferServerViewModel"))
                {
                    // The old view model is unsubscribed and disposed, so only the current one can
                    // report IsOpened changes.
                    oldValue.PropertyChanged -= FileTransferServerViewModel_PropertyChanged;
                    oldValue.Dispose();

                    fileTransferServerViewModel.PropertyChanged += FileTransferServerViewModel_PropertyChanged;
                }
            }
        }

        #endregion

        #region Communication


        /// <summary>
        /// Starts advertising.
        /// </summary>
        /// <returns><c>true</c> for success, <c>false</c> for failure, <c>null</c> for failure when other adapters are available.</returns>
        public bool? StartAdvertising()
        {
            // Clears any previous host, advertiser, file transfer and recording first, so calling
            // this again replaces rather than duplicates them.
            StopAll();

            // select network adapter
            if (SelectedNetworkAdapter == null)
            {
                ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText073(), LocalizedStrings3.LocalizedText062());
                return false;
            }

            // start slave server
            slaveServer = new SlaveServiceHost(this);
            // On failure, partial state is torn down. The result is false when this is the only
            // adapter and null otherwise; with three adapters, a failed host returns null.
            if (!slaveServer.StartHost(SelectedNetworkAdapter))
            {
                StopAll();
                ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText073(),
                    String.Format(EncryptedResourceLoader.GetString(382299329),
                        SelectedNetworkAdapter.Description));

                return AvailableNetworkAdapters.Count() == 1 ? false : null;
            }

            // start advertising
            var masterVersion = ServiceLocator.GetRequiredService<IAppInfo>().GetVersion();
            var videoMode = recorderManager.GetSourceBundle().VideoMode.First();
            var videoSourceRotation = recorderManager.GetSourceBundle().VideoOrientation;
            bool confirmedPortraitOrientation = videoSourceRotation.IsPortrait();
            slaveAdvertiser = SlaveFactory.CreateSlaveInfo(SelectedNetworkAdapter, slaveServer.GetEndpoint().Port, masterVersion, videoMode, confirmedPortraitOrientation);
            // Faults are routed to slaveAdvertiser_Halted; StopAdvertising removes this handler
            // before disposing.
            slaveAdvertiser.AddFaultedHandler(slaveAdvertiser_Halted);

            if (!slaveAdvertiser.TryConnect())
            {
                StopAll();
                ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText073(),
                    String.Format(EncryptedResourceLoader.GetString(382299384),
                    SelectedNetworkAdapter.Description));

                return AvailableNetworkAdapters.Count() == 1 ? false : null;
            }

            // NotConnected is set only after both the host and the advertiser are up, which also
            // turns IsAdvertising on.
            LocalHostName = slaveAdvertiser.GetHelloMessage().HostName;
            Status = SlaveStatus.NotConnected;
            // The adapter is remembered only after a fully successful start.
            StoreLastUsedNetworkAdapter();
            return true;
        }

        /// <summary>
        /// May be raised off the UI thread, so the work is posted to the main thread; everything is
        /// stopped (status becomes null) and advertising is not restarted.
        /// </summary>
        void slaveAdvertiser_Halted(object sender, ExceptionEventArgs e)
        {
            ViewModelHelper.BeginInvokeOnMainThread(() =>
            {
                StopAll();
                ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText073(), String.Format(EncryptedResourceLoader.GetString(382299504),
                        e.GetException().Message));
            });
        }

        /// <summary>
        /// The default null is used by StopAll; Connect passes Ready to go straight into a session.
        /// </summary>
        void StopAdvertising(SlaveStatus? newStatus = null)
        {
            if (slaveAdvertiser != null)
            {
                slaveAdvertiser.RemoveFaultedHandler(slaveAdvertiser_Halted);
                slaveAdvertiser.Dispose();
                slaveAdvertiser = null;
            }

            // Status is assigned even when no advertiser existed, so this also serves as a plain
            // status reset.
            Status = newStatus;
        }

        void StopSlaveServer()
        {
            if (slaveServer != null)
            {
                slaveServer.Dispose();
                slaveServer = null;
            }
        }

        /// <summary>
        /// Detaches the progress view from the dialog service before the swap to NullObject, whose
        /// setter disposes the old view model.
        /// </summary>
        void StopFileTransferServer()
        {
            if (this.FileTransferServerViewModel != FileTransferServerViewModel.NullObject)
            {
                ServiceLocator.GetService<IDialogService>()?.DetachProgress(this.FileTransferServerViewModel);
                this.FileTransferServerViewModel = FileTransferServerViewModel.NullObject;
            }

            if (fileTransferServer != null)
            {
                // The session handler is removed before disposal so no further session callbacks
                // reach this instance.
                fileTransferServer.RemoveSessionOpenedHandler(fileTransferServer_IsOpenedChaned);
                fileTransferServer.Dispose();
                fileTransferServer = null;
            }
        }

        /// <summary>
        /// Leaves live mode first, then stops advertising (status becomes null), the host and the
        /// file transfer, and finally any recording.
        /// </summary>
        void StopAll()
        {
            liveModeManager.ExitLiveMode();
            StopAdvertising();
            StopSlaveServer();
            StopFileTransferServer();

            // should a recording / preparing to record end gracefully
            if (recorderManager.IsRecording || recorderManager.CheckRecordingFlag())
                recorderManager.StopRecording();
        }

        /// <summary>
        /// Used when a master session ends: tears down and re-advertises on the same adapter; the
        /// result of StartAdvertising is ignored.
        /// </summary>
        void EndConnection()
        {
            StopAll();
            StartAdvertising();
        }

        /// <summary>
        /// Called when <c>SelectedNetworkAdapter</c> changes.
        /// </summary>
        protected override void OnSelectedNetworkAdapterChanged()
        {
            // Advertising restarts automatically only when idle or waiting for a master; changing
            // the adapter during a session does nothing here.
            bool shouldUpdateStatus = Status == null || Status == SlaveStatus.NotConnected;
            if (SelectedNetworkAdapter != null && shouldUpdateStatus)
                StartAdvertising();
        }

        #endregion

        #region File transfer

        /// <summary>
        /// Only the IsOpened property affects readiness; other changes are ignored.
        /// </summary>
        void FileTransferServerViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsOpened")
                UpdateIsReady();
        }

        /// <summary>
        /// The result is always stored, but status moves to RecordingStopped only from a recording
        /// state, so a stop event after CancelPreparation leaves Ready untouched.
        /// </summary>
        void recorderManager_StoppedRecording(object sender, RecordingEventArgs e)
        {
            ViewModelHelper.BeginInvokeOnMainThread(() =>
            {
                lastRecordingFullPathName = e.FileName;
                lastRecordingStatistics = e.Statistics;
                lastRecordingError = e.GetException();

                if (Status == SlaveStatus.RecordingStopping ||
                    Status == SlaveStatus.Recording || Status == SlaveStatus.RecordingPrepared)
                {
                    Status = SlaveStatus.RecordingStopped;
                }
            });
        }


        /// <summary>
        /// Like the stopped handler, but RecordingStopping is not accepted, and nothing changes
        /// while the recorder still reports recording.
        /// </summary>
        void recorderManager_ErrorRecording(object sender, RecordingEventArgs e)
        {
            ViewModelHelper.BeginInvokeOnMainThread(() =>
            {
                lastRecordingFullPathName = e.FileName;
                lastRecordingStatistics = e.Statistics;
                lastRecordingError = e.GetException();

                // A very unlikely case: if RecordingEventArgs of Recording are invoked BEFORE the Recording flag is lowered
                // If Recording flag is still up, don't handle
                if (!recorderManager.IsRecording)
                {
                    if (Status == SlaveStatus.Recording || Status == SlaveStatus.RecordingPrepared)
                    {
                        Status = SlaveStatus.RecordingStopped;
                    }
                }
            });
        }

        #endregion

        #region Communications protocol

        /// <summary>
        /// Exposes a non-null value; an unstarted node (null) reports the enum's default value.
        /// </summary>
        SlaveStatus ISlaveNode.Status { get { return status.GetValueOrDefault(); } }



        /// <summary>
        /// Returns 0 if any source is still only Initialized; otherwise it returns the slowest
        /// camera's current rate, so sources at 30 and 25 fps give 25.
        /// </summary>
        float ISlaveNode.GetFrameRate()
        {
            var sources = recorderManager.GetSourceBundle().GetVideoSources();

            // no frame rate if a video source is stopped
            if (sources.Any(vs => vs.Status == VideoSourceStatus.Initialized))
                return 0;

            return recorderManager.GetSourceBundle().GetVideoSourceStatistics().Min(vs => vs.CurrentFramesPerSecond);
        }

        /// <summary>
        /// A snapshot built from separate backgroundManager queries; the values are read one after
        /// another, not atomically.
        /// </summary>
        BackgroundStatus ISlaveNode.GetBackgroundStatus()
        {
            return new BackgroundStatus
            {
                IsEvaluated = backgroundManager.CanStop(),
                WereBodiesDetected = backgroundManager.IsSessionRunning(),
                NotEnoughFloorPoints = backgroundManager.HasFailedPoints(),
                MinimumBackgroundArea = backgroundManager.GetMinBackgroundArea(),
                IsBackgroundAreaLow = backgroundManager.HasLowBackground(),
            };
        }

        /// <summary>
        /// Accepted only while advertising, and only for the current advertiser's id; any other id,
        /// or no advertiser, throws ArgumentOutOfRangeException.
        /// </summary>
        void ISlaveNode.Connect(string hostName, Guid advertisingId)
        {
            if (status != SlaveStatus.NotConnected)
                throw new InvalidOperationException("Unexpected Status value: " + status);

            if (slaveAdvertiser == null || !slaveAdvertiser.GetAdvertisingId().Equals(advertisingId))
                throw new ArgumentOutOfRangeException("advertisingId: " + advertisingId);

            LastConnectionLost = false;
            RemoteHostName = hostName;

            // Disposes the advertiser and moves straight to Ready in a single status change.
            StopAdvertising(SlaveStatus.Ready);
        }

        /// <summary>
        /// Posted to the main thread: tears everything down and starts advertising again.
        /// </summary>
        void ISlaveNode.Disconnect()
        {
            ViewModelHelper.BeginInvokeOnMainThread(EndConnection);
        }

        /// <summary>
        /// When a session is active, marks the connection as lost and ends it the same way
        /// Disconnect does; it does nothing when idle or still advertising.
        /// </summary>
        void ISlaveNode.StopRecording()
        {
            ViewModelHelper.BeginInvokeOnMainThread(() =>
            {
                if (status.HasValue && status != SlaveStatus.NotConnected)
                {
                    LastConnectionLost = true;
                    EndConnection();
                }
            });
        }

        /// <summary>
        /// State and video mode are checked synchronously so the master gets the exception at once;
        /// the actual start is posted.
        /// </summary>
        void ISlaveNode.PrepareRecording(VideoMode videoMode, string videoFileName, double realFps,
                string recordingId)
        {
            if (status != SlaveStatus.Ready)
                throw new InvalidOperationException("Unexpected Status value: " + status);

            var settledMode = recorderManager.GetSourceBundle().VideoMode.First();
            if (!videoMode.CanBeCompoundedWith(settledMode))
                throw new ArgumentException(String.Format("Unexpected video mode: '{0}' vs '{1}'", settledMode, videoMode));

            // Set before posting, so a second PrepareRecording call fails its Ready check.
            Status = SlaveStatus.RecordingPreparing;

            ViewModelHelper.BeginInvokeOnMainThread(() => PrepareForRecoring(videoFileName, realFps, recordingId));
        }

        /// <summary>
        /// The file name gets the default extension and is combined with the recorder directory.
        /// StartRecording then runs asynchronously off the main thread, and the resulting status is
        /// applied only if the node is still RecordingPreparing, so a cancel or teardown in the
        /// meantime wins.
        /// </summary>
        void PrepareForRecoring(string videoFileName, double realFps, string recordingId)
        {
            string path = recorderManager.CombineWithDirectory(ImageFileTypes.Default.SetExtension(videoFileName));
            new Action(() =>
            {
                SlaveStatus resultStatus = SlaveStatus.RecordingPrepared;

                try
                {
                    recorderManager.StartRecording(path, realFps, CaptureOptions.DistributedRelativeOnChild, recordingId);
                }
                catch (Exception ex)
                {
                    trace.Error(ex, null);

                    lastRecordingError = ex;
                    lastRecordingFullPathName = path;
                    resultStatus = SlaveStatus.RecordingStopped;
                }

                ViewModelHelper.InvokeOnMainThread(() =>
                {
                    if (Status == SlaveStatus.RecordingPreparing)
                        Status = resultStatus;
                });
            }).BeginInvoke(null, null);
        }

        /// <summary>
        /// Valid only after preparation; the recorder starts at the time given by the shared
        /// chronometer.
        /// </summary>
        void ISlaveNode.StartRecording(IChronometer chronometer)
        {
            if (status != SlaveStatus.RecordingPrepared)
                throw new InvalidOperationException("Unexpected Status value: " + status);

            recorderManager.StartRecordingAt(chronometer);
            Status = SlaveStatus.Recording;
        }

        /// <summary>
        /// Moves to RecordingStopping at once; the posted StopRecording later raises the stopped
        /// event, which completes the move to RecordingStopped.
        /// </summary>
        void ISlaveNode.PrepareBroadcast()
        {
            if (status != SlaveStatus.RecordingPrepared && status != SlaveStatus.Recording)
                throw new InvalidOperationException("Unexpected Status value: " + status);

            Status = SlaveStatus.RecordingStopping;

            ViewModelHelper.BeginInvokeOnMainThread(recorderManager.StopRecording);
        }

        /// <summary>
        /// The result can be read once: the fields are cleared and status returns to Ready, so a
        /// second call throws.
        /// </summary>
        void ISlaveNode.GetRecordingResult(out string videoFullPathName, out VideoRecordStatistics statistics,
            out Exception error)
        {
            if (status != SlaveStatus.RecordingStopped)
                throw new InvalidOperationException("Unexpected Status value: " + status);

            videoFullPathName = lastRecordingFullPathName;
            lastRecordingFullPathName = null;

            statistics = lastRecordingStatistics;
            lastRecordingStatistics = null;

            error = lastRecordingError;
            lastRecordingError = null;

            Status = SlaveStatus.Ready;
        }

        /// <summary>
        /// The per-camera duration is rounded to whole seconds (2.6 s becomes 3) before the slots
        /// are computed; GetTotalSlots is reported as seconds.
        /// </summary>
        void ISlaveNode.GetTimeShift(TimeSpan durationPerCamera, out TimeSpan expectedTotalDuration)
        {
            if (status != SlaveStatus.Ready)
                throw new InvalidOperationException("Unexpected Status value: " + status);

            backgroundManager.SetDelaySeconds((int)Math.Round(durationPerCamera.TotalSeconds));
            expectedTotalDuration = TimeSpan.FromSeconds(backgroundManager.GetTotalSlots());

            Status = SlaveStatus.EvaluatingBackground;
            bgCancel = new CancellationTokenSource();

            // The evaluation runs on the main thread. Whatever its outcome, the token source is
            // disposed and status returns to Ready.
            ViewModelHelper.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await backgroundManager.StartAsync(bgCancel.Token);
                }
                catch (OperationCanceledException)
                {
                    trace.Information("Background evaluation is canceled.");
                    // Cancellation comes from ResetBackground, which relies on this reset because
                    // it only cancels while a run is active.
                    backgroundManager.ResetSession();
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Background evaluation failed.");
                }
                finally
                {
                    // Clearing the field makes a later ResetBackground reset the session directly.
                    DisposableHelper.SafeDisposeAndClear(ref bgCancel);
                    Status = SlaveStatus.Ready;
                }
            });
        }

        /// <summary>
        /// Cancels a running evaluation or, when none is running, resets the stored background at
        /// once.
        /// </summary>
        void ISlaveNode.ResetBackground()
        {
            if (status != SlaveStatus.Ready && status != SlaveStatus.EvaluatingBackground)
                throw new InvalidOperationException("Unexpected Status value: " + status);

            if (bgCancel != null)
                bgCancel.Cancel();
            else
                backgroundManager.ResetSession();
        }

        /// <summary>
        /// No status check: tears down any file transfer and pending recording, then forces Ready.
        /// </summary>
        void ISlaveNode.CancelPreparation()
        {
            StopFileTransferServer();

            if (recorderManager.IsRecording || recorderManager.CheckRecordingFlag())
                recorderManager.StopRecording();

            Status = SlaveStatus.Ready;
        }

        /// <summary>
        /// Requires no existing file transfer host, a running slave server and a selected adapter.
        /// The host serves the recorder's target directory on that adapter.
        /// </summary>
        void ISlaveNode.GetServiceEndPoint(out IPEndPoint serviceEndPoint)
        {
            if (fileTransferServer != null)
                throw new InvalidOperationException("Unexpected fileTransferServer != null.");

            if (slaveServer == null)
                throw new InvalidOperationException("Unexpected slaveServer == null.");

            if (SelectedNetworkAdapter == null)
                throw new InvalidOperationException("Unexpected SelectedNetworkAdapter == null.");

            fileTransferServer = new FileTransferHost(ImageFileTypes.Default, recorderManager.GetTargetDirectory());
            fileTransferServer.AddSessionOpenedHandler(fileTransferServer_IsOpenedChaned);

            // Step 1: set FileTransferServerViewModel
            FileTransferServerViewModel = new FileTransferServerViewModel(fileTransferServer);

            // Step 2: attach it to the dialog service
            ServiceLocator.GetService<IDialogService>()?.AttachProgress(FileTransferServerViewModel);

            // Step 3: Start listening 
            if (!fileTransferServer.TryStartHost(SelectedNetworkAdapter))
            {
                // On listen failure, everything just created is torn down before the exception
                // reaches the caller.
                StopFileTransferServer();
                throw new ApplicationException("File transfer starting failed.");
            }

            serviceEndPoint = fileTransferServer.LocalEndPoint();
        }

        /// <summary>
        /// Validates the extension and that the path lies inside the recording directory, then
        /// deletes that file.
        /// </summary>
        void ISlaveNode.SetRecordingId(string videoFullPathName)
        {
            // Value check
            if (!ImageFileTypes.Default.IsMatchingExtension(videoFullPathName))
                throw new ArgumentOutOfRangeException("DefaultPatternExtension.IsMatchingExtension(videoFullPathName)");

            if (!IsInRecordingDirectory(videoFullPathName))
                throw new ArgumentOutOfRangeException("IsInRecordingDirectory(videoFullPathName)");

            File.Delete(videoFullPathName);
        }

        /// <summary>
        /// Finds the recording directory by combining only the file name with it. The trailing
        /// separator on the prefix stops a sibling directory from matching: for a directory C:\Rec,
        /// the prefix is C:\Rec\, so C:\Rec2\a is rejected. The comparison ignores case.
        /// </summary>
        bool IsInRecordingDirectory(string fullPathName)
        {
            string fileName = Path.GetFileName(fullPathName);
            string directory = Path.GetDirectoryName(Path.GetFullPath(recorderManager.CombineWithDirectory(fileName)));
            if (String.IsNullOrEmpty(directory))
                return false;

            string separator = Path.DirectorySeparatorChar.ToString();
            string prefix = directory.EndsWith(separator) ? directory : directory + separator;
            return Path.GetFullPath(fullPathName).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// When a session closes, the host is torn down on the main thread; the field is re-checked
        /// because it may have been replaced by then.
        /// </summary>
        void fileTransferServer_IsOpenedChaned(object sender, EventArgs e)
        {
            ViewModelHelper.BeginInvokeOnMainThread(() =>
            {
                if (fileTransferServer != null && !fileTransferServer.IsOpened)
                    StopFileTransferServer();
            });
        }

        /// <summary>
        /// Allowed only from Ready; the switch to LiveMode happens in
        /// liveModeManager_IsInLiveModeChanged.
        /// </summary>
        void ISlaveNode.SetLiveMode(Guid parentAdvertisingId, int orderIndexAmongSiblings,
            IChronometer syncedWithMasterChronometer)
        {
            if (Status != SlaveStatus.Ready)
                throw new InvalidOperationException("Unexpected Status value: " + status);

            liveModeManager.EnterLiveMode(parentAdvertisingId, orderIndexAmongSiblings, syncedWithMasterChronometer);
        }

        /// <summary>
        /// Only leaves live mode; advertising and the host keep running.
        /// </summary>
        void ISlaveNode.Shutdown()
        {
            liveModeManager.ExitLiveMode();
        }

        /// <summary>
        /// Moves status only between Ready and LiveMode; any other status is left unchanged.
        /// </summary>
        void liveModeManager_IsInLiveModeChanged(object sender, EventArgs e)
        {
            if (liveModeManager.IsInLiveMode &&
                Status == SlaveStatus.Ready)
            {
                Status = SlaveStatus.LiveMode;
            }
            else if (!liveModeManager.IsInLiveMode &&
                Status == SlaveStatus.LiveMode)
            {
                Status = SlaveStatus.Ready;
            }
        }

        #endregion
    }
}
