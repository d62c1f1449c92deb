/*
 * Runs this recorder as a networked live source. It advertises itself on a selected network
 * adapter, lets one remote client connect, streams video to that client, and records when asked. A
 * nullable LiveSourceStatus tracks each step. StartAdvertising switches the ordered slave clients
 * into live mode, opens the service host, creates the TCP and video streaming servers and starts
 * the discovery advertiser. A client then calls the ILiveSource members in order: GetEndPoint,
 * TryGetDelay and UploadTriangles, then SetCredentials, TriggerRecording and Open for each
 * recording. Errors and disconnects go through StopAll, and most then restart advertising.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using cymeRo.Communication;
using cymeRo.Communication.Realtime;
using cymeRo.Communication.Realtime.MainOperations;
using cymeRo.ViewModel;
using cytaRia;
using System.IO;
using cymeRo.Base;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;

using zalleLixDepthSensorCalibration;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// Status is the shared state. Each ILiveSource member checks it before acting, and slow work
    /// runs with Task.Run inside callbacks posted to the main thread.
    /// </summary>
    class LiveModeViewModel : LiveAndSlaveModeViewModelBase, ILiveSource
    {
        private readonly static TraceWriter trace = new TraceWriter(typeof(LiveModeViewModel));

        private readonly RecordingSession3 recorderManager;
        private readonly DistributedRecordingViewModel distributedRecording;
        private readonly Guid? parentLiveAdvertisingId;
        /// <summary>
        /// When this has a value, the instance is live on a child. The value is also sent with the
        /// advertisement and appended to recorded file names.
        /// </summary>
        private readonly int? orderIndexAmongSiblings;
        /// <summary>
        /// Falls back to the distributed recording's master chronometer when none is passed.
        /// TryGetDelay derives each session's clock from it.
        /// </summary>
        private readonly IChronometer masterChronometer;

        /// <summary>
        /// These four objects exist only between a successful StartAdvertising and StopAll. When
        /// nothing is running they are null.
        /// </summary>
        private DiscoveryClient<LiveSourceInfo> liveSourceAdvertiser;
        private LiveSourceServiceHost liveSourceServer;
        private TcpConnection liveStreamingServer;
        private VideoStreamingServer videoStreamingServer;

        /// <summary>
        /// Stores the arguments. When live on a child, it selects the adapter already chosen in
        /// slave mode, provided an available adapter compares equal to it. Otherwise the selection
        /// is left unchanged.
        /// </summary>
        public LiveModeViewModel(RecordingSession3 recorderManager, DistributedRecordingViewModel distributedRecording, Guid? parentLiveAdvertisingId = null, int? orderIndexAmongSiblings = null, IChronometer masterChronometer = null)
        {
            this.recorderManager = recorderManager;
            this.distributedRecording = distributedRecording;
            this.parentLiveAdvertisingId = parentLiveAdvertisingId;
            this.orderIndexAmongSiblings = orderIndexAmongSiblings;
            this.masterChronometer = masterChronometer ?? distributedRecording.MasterChronometer;

            if (IsLiveOnChild)
            {
                var networkAdapter = distributedRecording.SlaveMode.SelectedNetworkAdapter;
                var matchableAdapter = availableNetworkAdapters.FirstOrDefault(na => na == networkAdapter);
                if (matchableAdapter != null)
                    this.selectedNetworkAdapter = matchableAdapter;
            }
        }

        public bool IsLiveOnChild { get { return this.orderIndexAmongSiblings.HasValue; } }
        /// <summary>
        /// SetCredentials uses this, when not live on a child, to record as the distributed master
        /// reference.
        /// </summary>
        public bool IsLiveOnParent { get { return this.distributedRecording.IsConnectedToSlaves; } }

        /// <summary>
        /// A child instance cannot leave live mode on its own.
        /// </summary>
        protected override bool CanExitMode()
        {
            return base.CanExitMode() && (!IsLiveOnChild);
        }

        /// <summary>
        /// While recording, the user is asked to confirm unless silentUI is set. With silentUI the
        /// answer counts as yes. On yes, the session's results are collected before StopAll tears
        /// everything down. On no, nothing is stopped and false is returned.
        /// </summary>
        protected override bool OnExit(bool silentUI = false)
        {
            var result = true;

            if (this.IsRecording)
            {
                if (!silentUI)
                    result = ViewModelHelper.SafeAskConfirmation(LocalizedStrings3.LocalizedText073(), LocalizedStrings3.LocalizedText037(), true);

                if (result)
                    this.session?.CollectResults();
            }

            if (result)
            {
                this.StopAll();
                this.LastConnectionLost = false;
            }

            return result;
        }

        #region Status

        /// <summary>
        /// Maps a null status to the enum's zero value for callers of the interface.
        /// </summary>
        LiveSourceStatus ILiveSource.Status { get { return status ?? default(LiveSourceStatus); } }

        LiveSourceStatus? status;
        public LiveSourceStatus? Status
        {
            get { return status; }
            private set
            {
                // The derived flags are recomputed only when SetPropertyValue reports a change.
                // For example, null enables adapter changes and sets CanNotStart. NotConnected
                // enables adapter changes and IsAdvertising. Broadcasting sets IsReady. The three
                // recording states set IsRecording.
                if (this.SetPropertyValue(value, ref status, "Status"))
                {
                    if (Status == default(LiveSourceStatus?))
                        CanChangeNetworkAdapter = true;
                    else
                        CanChangeNetworkAdapter = Status == LiveSourceStatus.NotConnected;

                    CanNotStart = !Status.HasValue;

                    IsAdvertising = Status == LiveSourceStatus.NotConnected;
                    // This flag is read from the recorder itself rather than derived from the
                    // status.
                    IsBroadcasting = recorderManager.IsBroadcasting;
                    IsReady = Status == LiveSourceStatus.Broadcasting;
                    IsRecording = Status == LiveSourceStatus.RecordingPrepared ||
                        Status == LiveSourceStatus.Recording || Status == LiveSourceStatus.RecordingStopping;
                }
            }
        }

        /// <summary>
        /// Compare-and-set for async completions. For example, if OnBroadcastingError has already
        /// moved the status to Connecting, a late completion expecting BroadcastingPreparing does
        /// not overwrite it and only logs a warning.
        /// </summary>
        private void ChangeStatus(LiveSourceStatus? newStatus, LiveSourceStatus? oldStatus)
        {
            if (status == oldStatus)
                this.Status = newStatus;
            else
                trace.Warning(string.Format(
                    "Could not change status to '{0}' because status is now '{1}', not '{2}'",
                    newStatus, this.Status, oldStatus));
        }

        #endregion

        /// <summary>
        /// Rounds the elapsed time to whole seconds. For example, 3725.6 s becomes 3726 s and shows
        /// as "1:02:06". Returns null when no streaming server exists.
        /// </summary>
        public string LiveConnectionDuration
        {
            get
            {
                if (this.liveStreamingServer != null)
                {
                    var duration = liveStreamingServer.GetElapsed();
                    duration = TimeSpan.FromSeconds(Math.Round(duration.TotalSeconds));
                    return duration.ToString(@"h\:mm\:ss");
                }

                return null;
            }
        }

        /// <summary>
        /// A negative value from GetBroadcastTime shows a placeholder. Any other value is shown
        /// with two decimals, for example 29.971 becomes "29.97".
        /// </summary>
        public string BroadcastingFrameRate
        {
            get
            {
                if (!(recorderManager.GetBroadcastTime() < 0d))
                    return recorderManager.GetBroadcastTime().ToString("0.00");

                return "–/–";
            }
        }

        bool isBroadcasting;

        public bool IsBroadcasting
        {
            get { return this.isBroadcasting; }
            // IsBroadcastingChanged fires only when the stored value actually changes.
            set
            {
                if (this.SetPropertyValue(value, ref this.isBroadcasting, "IsBroadcasting"))
                {
                    var handler = IsBroadcastingChanged;
                    if (handler != null)
                        handler(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler IsBroadcastingChanged;

        #region Session

        /// <summary>
        /// Every session is built from the same recorder and the current ordered slave clients.
        /// Only the chronometer differs.
        /// </summary>
        private RecordingSession CreateSession(IChronometer chronometer)
        {
            return new RecordingSession(
                this.recorderManager,
                this.distributedRecording.OrderedSlaveClients,
                chronometer,
                true);
        }

        /// <summary>
        /// Clears the field so that later `session?.` calls and error callbacks find no session.
        /// </summary>
        private void CloseSession()
        {
            if (this.session != null)
            {
                this.session.Dispose();
                this.session.RemoveBroadcastErrorHandler(session_ErrorBroadcasting);
                this.session.RemoveRecordingErrorHandler(session_ErrorRecording);
                this.session = null;
            }
        }

        /// <summary>
        /// Validates with a throwaway session timed from now and disposes it afterwards. This
        /// session is never stored in the field.
        /// </summary>
        public bool AnalyzeCanStart(bool silentUI)
        {
            using (var session = CreateSession(Chronometers.FromNow()))
            {
                return session.TryValidateRecording(silentUI, false);
            }
        }

        #endregion

        #region Advertising

        /// <summary>
        /// Returns true on success and false on a hard failure. It returns null when opening or
        /// connecting on the chosen adapter fails and other adapters exist, so the caller can pick
        /// another. StopAll first clears any earlier run.
        /// </summary>
        public bool? StartAdvertising()
        {
            StopAll();

            if (this.SelectedNetworkAdapter == null)
            {
                ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText073(), LocalizedStrings3.LocalizedText062());
                return false;
            }

            // A fresh id on every call, so GetEndPoint rejects a client that still holds an id
            // from an earlier advertisement.
            var advertisingId = Guid.NewGuid();
            var slaveClients = this.distributedRecording.OrderedSlaveClients;
            // Each slave receives the id and its position in the ordered list. The first refusal
            // stops everything, including the slaves already switched.
            for (int i = 0; i < slaveClients.Length; i++)
            {
                if (!slaveClients[i].EnterLiveMode(advertisingId, i))
                {
                    this.StopAll();

                    ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText073(),
                        string.Format(EncryptedResourceLoader.GetString(382279305), slaveClients[i].GetSlaveInfo()));

                    return false;
                }
            }

            this.liveSourceServer = new LiveSourceServiceHost(this);

            if (!this.liveSourceServer.OpenOnAdapter(this.SelectedNetworkAdapter))
            {
                this.StopAll();

                ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText073(),
                    string.Format(EncryptedResourceLoader.GetString(382279359), this.SelectedNetworkAdapter.Description));

                // With a single adapter there is nothing else to choose, so the failure is final
                // and returns false.
                return this.AvailableNetworkAdapters.Count() == 1 ? false : default(bool?);
            }
            
            this.liveStreamingServer = new TcpConnection();
            this.videoStreamingServer = new VideoStreamingServer();

            ServiceLocator.GetRequiredService<IAppInfo>().GetVersion();

            // Resolution comes from the first video mode's primary channel. Rotation comes from
            // the bundle's orientation.
            var videoResolution = recorderManager.GetSourceBundle().VideoMode.First().PrimaryChannelDescriptor.Resolution;
            var videoRotation = recorderManager.GetSourceBundle().VideoOrientation;

            // The advertisement carries the service host's port, the number of video sources, the
            // resolution and portrait flag, the slave count, and the parent id and sibling index.
            // Clients use these to find and describe this source.
            this.liveSourceAdvertiser = LiveSourceFactory.CreateLiveSource(advertisingId,
                this.SelectedNetworkAdapter, this.liveSourceServer.GetEndPoint().Port, recorderManager.GetSourceBundle().GetVideoSources().Count(),
                videoResolution.Width, videoResolution.Height, videoRotation.IsPortrait(),
                distributedRecording.ConnectedSlaves.Count, parentLiveAdvertisingId, orderIndexAmongSiblings);
            this.liveSourceAdvertiser.AddFaultedHandler(liveSourceAdvertiser_Halted);

            // Any failure here goes through StopAll, which also exits live mode on the slaves
            // switched earlier.
            if (!this.liveSourceAdvertiser.TryConnect())
            {
                this.StopAll();

                ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText073(),
                    string.Format(EncryptedResourceLoader.GetString(382279380), this.SelectedNetworkAdapter.Description));

                return this.AvailableNetworkAdapters.Count() == 1? false : default(bool?);
            }

            LocalHostName = this.liveSourceAdvertiser.GetHelloMessage().HostName;
            // Setting NotConnected turns on IsAdvertising and allows a client to call GetEndPoint.
            // The adapter is stored as last used only after this full success.
            Status = LiveSourceStatus.NotConnected;

            this.StoreLastUsedNetworkAdapter();

            return true;
        }

        /// <summary>
        /// Always assigns the status, even when no advertiser exists. StopAll passes null, and
        /// GetEndPoint passes Connecting.
        /// </summary>
        private void StopAdvertising(LiveSourceStatus? newStatus = null)
        {
            if (this.liveSourceAdvertiser != null)
            {
                this.liveSourceAdvertiser.RemoveFaultedHandler(liveSourceAdvertiser_Halted);
                this.liveSourceAdvertiser.Dispose();
                this.liveSourceAdvertiser = null;
            }

            Status = newStatus;
        }

        private void StopLiveSourceServer()
        {
            if (this.liveSourceServer != null)
            {
                this.liveSourceServer.Dispose();
                this.liveSourceServer = null;
            }

            if (this.liveStreamingServer != null)
            {
                this.liveStreamingServer.Dispose();
                this.liveStreamingServer = null;
            }

            if (this.videoStreamingServer != null)
            {
                this.videoStreamingServer.Dispose();
                this.videoStreamingServer = null;
            }
        }

        /// <summary>
        /// Tears down in order: slaves, session, advertiser (status set to null), servers, then the
        /// recorder. Recording and broadcasting are stopped when either the property or the flag
        /// reports them running. Objects already released are skipped because of the null checks.
        /// </summary>
        private void StopAll()
        {
            ExitLiveModeOnSlaves();

            this.CloseSession();
            this.StopAdvertising(newStatus: null);
            this.StopLiveSourceServer();

            if (recorderManager.IsRecording || recorderManager.CheckRecordingFlag())
                recorderManager.StopRecording();

            if (recorderManager.IsBroadcasting || recorderManager.CheckBroadcastingFlag())
                recorderManager.StopBroadcasting();
        }

        private void ExitLiveModeOnSlaves()
        {
            foreach (var client in this.distributedRecording.OrderedSlaveClients)
                client.ExitLiveMode();
        }

        /// <summary>
        /// Used after errors and disconnects. The result of StartAdvertising is ignored here, so
        /// the status stays null if advertising cannot restart.
        /// </summary>
        private void EndConnectionAndRestartAdverising()
        {
            StopAll();
            StartAdvertising();
        }

        /// <summary>
        /// Changing adapters restarts advertising only before a client connects. During a
        /// connection the change has no effect here.
        /// </summary>
        protected override void OnSelectedNetworkAdapterChanged()
        {
            var initializing = Status == default(LiveSourceStatus?) || Status == LiveSourceStatus.NotConnected;
            if (SelectedNetworkAdapter != null && initializing)
                StartAdvertising();
        }

        /// <summary>
        /// The fault may arrive on another thread, so teardown, the error dialog and leaving the
        /// mode are posted to the main thread.
        /// </summary>
        private void liveSourceAdvertiser_Halted(object sender, ExceptionEventArgs e)
        {
            ViewModelHelper.BeginInvokeOnMainThread(
                () =>
                {
                    StopAll();

                    ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText073(), string.Format(EncryptedResourceLoader.GetString(382278735),
                        e.GetException().Message));

                    this.ExitMode(false);
                });
        }
        #endregion

        #region Connection

        /// <summary>
        /// Set only by TryGetDelay after validation succeeds. Cleared by CloseSession.
        /// </summary>
        RecordingSession session;

        void session_ErrorBroadcasting(object sender, RecordingSession.RecordingErrorEventArgs e)
        {
            ViewModelHelper.BeginInvokeOnMainThread(
                () => OnBroadcastingError(e.ErrorMessage));
        }

        /// <summary>
        /// Setting Connecting first makes any pending ChangeStatus from a preparing state fail its
        /// check. The restart that follows sets the status to null in StopAll, then to NotConnected
        /// if advertising starts again.
        /// </summary>
        void OnBroadcastingError(string message)
        {
            this.Status = LiveSourceStatus.Connecting;
            this.CloseSession();

            var errorMessage = string.Format(LocalizedStrings3.LocalizedText009(), message);
            trace.Error(errorMessage);
            ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText073(), errorMessage);

            this.EndConnectionAndRestartAdverising();
        }

        void session_ErrorRecording(object sender, RecordingSession.RecordingErrorEventArgs e)
        {
            ViewModelHelper.BeginInvokeOnMainThread(
                () => OnRecordingError(e.ErrorMessage));
        }

        /// <summary>
        /// Keeps what was recorded. The status falls back to Broadcasting while the recorder still
        /// broadcasts, otherwise to null. The connection and session stay open.
        /// </summary>
        void OnRecordingError(string message)
        {
            session?.CollectResults();

            this.Status = recorderManager.IsBroadcasting ?
                LiveSourceStatus.Broadcasting : default(LiveSourceStatus?);
            trace.Error(message);
            Console.Beep();
        }

        #endregion

        #region ILiveSource

        /// <summary>
        /// Returns 0 while any video source is still only Initialized. Otherwise it returns the
        /// lowest current frame rate, for example 30, 29.5 and 25 give 25.
        /// </summary>
        float ILiveSource.MinimumCaptureFramesPerSecond
        {
            get
            {
                var inactiveSource = recorderManager.GetSourceBundle().GetVideoSources()
                    .Any(cam => cam.Status == VideoSourceStatus.Initialized);
                if (inactiveSource)
                    return 0f;

                return recorderManager.GetSourceBundle().GetVideoSourceStatistics().Min(vs => vs.CurrentFramesPerSecond);
            }
        }

        /// <summary>
        /// First client step. It is accepted only while NotConnected and only with the current
        /// advertising id. The advertiser is stopped at once, which moves the status to Connecting,
        /// so a second client is rejected. The returned endpoint is the streaming server's local
        /// endpoint.
        /// </summary>
        IPEndPoint ILiveSource.GetEndPoint(string hostName, Guid advertisingId)
        {
            if (this.status != LiveSourceStatus.NotConnected)
                throw new InvalidOperationException("Source is in status " + this.status.ToString());

            if (this.liveSourceAdvertiser == null || !this.liveSourceAdvertiser.GetAdvertisingId().Equals(advertisingId))
                throw new ArgumentOutOfRangeException("Client is connecting with wrong advertisingId: " + advertisingId.ToString());

            this.LastConnectionLost = false;
            this.RemoteHostName = hostName;

            this.StopAdvertising(LiveSourceStatus.Connecting);

            // A secondary channel gets its own stream, served on the default port plus one.
            if (recorderManager.GetSourceBundle().VideoMode.HasSecondaryChannel)
                this.videoStreamingServer.Start(SelectedNetworkAdapter, LiveSourceServiceHost.GetDefaultPort() + 1);

            if (!liveStreamingServer.StartListening(SelectedNetworkAdapter, LiveSourceServiceHost.GetDefaultPort(), 3))
                throw new ApplicationException(EncryptedResourceLoader.GetString(382279233));

            return this.liveStreamingServer.GetLocalEndPoint();
        }

        /// <summary>
        /// Posted to the main thread. It tears down and re-advertises whatever the current status
        /// is.
        /// </summary>
        void ILiveSource.ForceDisconnect()
        {
            ViewModelHelper.BeginInvokeOnMainThread(EndConnectionAndRestartAdverising);
        }

        /// <summary>
        /// Ignored when the status is null or NotConnected. Otherwise it marks the connection as
        /// lost before re-advertising.
        /// </summary>
        void ILiveSource.Disconnect()
        {
            ViewModelHelper.BeginInvokeOnMainThread(
                () =>
                {
                    if (this.status.HasValue && this.status != LiveSourceStatus.NotConnected)
                    {
                        this.LastConnectionLost = true;
                        EndConnectionAndRestartAdverising();
                    }
                });
        }

        /// <summary>
        /// Checks run in order and the first failure supplies errorMessage: status must be
        /// Connecting, the recorder must not already broadcast, and the stream must be connected. A
        /// failed validation also returns false, but with errorMessage still null.
        /// </summary>
        bool ILiveSource.TryGetDelay(bool lowResolution, TimeSpan? suggestedTimeShift,
            out TimeSpan resultTimeShift, out string errorMessage)
        {
            errorMessage = null;
            resultTimeShift = TimeSpan.Zero;

            if (this.Status != LiveSourceStatus.Connecting)
                errorMessage = "Source is in status " + this.Status.ToString();
            else if (recorderManager.CheckBroadcastingFlag() || recorderManager.IsBroadcasting)
                errorMessage = EncryptedResourceLoader.GetString(382279288);
            else if (!liveStreamingServer.IsConnected)
                errorMessage = EncryptedResourceLoader.GetString(382278044);

            if (errorMessage != null)
                return false;

            trace.Information("ILiveModeOperations.Broadcast");

            // Without a suggested shift, the master chronometer's value is negated. For example,
            // if the master reads 12 s, resultTimeShift is −12 s and the session uses the master
            // clock shifted by that amount.
            resultTimeShift = suggestedTimeShift ?? -masterChronometer.Value;

            var session = CreateSession(
                Chronometers.Shift(this.masterChronometer, resultTimeShift));
            if (!session.TryValidateRecording(false, true))
            {
                trace.Warning("Start analyze failed");

                return false;
            }

            // The session and its handlers are kept only after validation succeeds. A failed
            // candidate is left unstored.
            this.session = session;
            this.session.AddBroadcastErrorHandler(session_ErrorBroadcasting);
            this.session.AddRecordingErrorHandler(session_ErrorRecording);

            // Set synchronously, so a repeated call fails the Connecting check while the stream is
            // still being prepared.
            Status = LiveSourceStatus.BroadcastingPreparing;

            ViewModelHelper.BeginInvokeOnMainThread(
                async () =>
                {
                    try
                    {
                        // SaveTo runs off the main thread and writes to the streaming connection's
                        // stream, with the video server for the secondary channel. Any exception
                        // restarts advertising through OnBroadcastingError.
                        await Task.Run(() => session.SaveTo(this.liveStreamingServer.GetStream(), lowResolution, this.videoStreamingServer));

                        this.ChangeStatus(LiveSourceStatus.BroadcastingPrepared, LiveSourceStatus.BroadcastingPreparing);
                    }
                    catch (Exception ex)
                    {
                        OnBroadcastingError(ex.Message);
                    }
                });

            return true;
        }

        /// <summary>
        /// Requires BroadcastingPrepared and a connected stream. Then RunTimedRecording runs off
        /// the main thread with the camera orientations and actor height, and on success the status
        /// moves to Broadcasting.
        /// </summary>
        void ILiveSource.UploadTriangles(Triangle[] cameraOrientations, float actorHeight)
        {
            if (this.Status != LiveSourceStatus.BroadcastingPrepared)
                throw new InvalidOperationException("Source is in status " + this.Status.ToString());

            if (!liveStreamingServer.IsConnected)
                throw new ApplicationException(EncryptedResourceLoader.GetString(382277916));

            trace.Information("ILiveModeOperations.StartBroadcasting");

            ViewModelHelper.BeginInvokeOnMainThread(
                async () =>
                {
                    try
                    {
                        await Task.Run(() => this.session.RunTimedRecording(cameraOrientations, actorHeight));

                        this.ChangeStatus(LiveSourceStatus.Broadcasting, LiveSourceStatus.BroadcastingPrepared);

                        UpdateBroadcastingStatusLoopAsync();
                    }
                    catch (Exception ex)
                    {
                        OnBroadcastingError(ex.Message);
                    }
                });
        }

        /// <summary>
        /// Refreshes the two properties once a second while the recorder broadcasts. The loop ends
        /// at the first check that finds broadcasting off.
        /// </summary>
        private async void UpdateBroadcastingStatusLoopAsync()
        {
            while (recorderManager.IsBroadcasting)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                OnPropertiesChanged("IsBroadcasting", "BroadcastingFrameRate");
            }
        }

        /// <summary>
        /// Allowed from Broadcasting or NotConnected. It stops the session's recording, returns to
        /// Connecting and drops the session, so the client can call TryGetDelay again without
        /// reconnecting.
        /// </summary>
        void ILiveSource.Restart2()
        {
            if (Status != LiveSourceStatus.Broadcasting && Status != LiveSourceStatus.NotConnected)
                throw new InvalidOperationException("Source is in status " + Status.ToString());

            ViewModelHelper.BeginInvokeOnMainThread(
                () =>
                {
                    try
                    {
                        session.StopRecording();
                        this.Status = LiveSourceStatus.Connecting;
                        this.CloseSession();
                    }
                    catch (Exception ex)
                    {
                        OnBroadcastingError(ex.Message);
                    }
                });
        }

        /// <summary>
        /// Requires Broadcasting. A failed validation only logs a warning and does not stop
        /// preparation.
        /// </summary>
        void ILiveSource.SetCredentials(string videoFileName, string recordingId)
        {
            if (this.Status != LiveSourceStatus.Broadcasting)
                throw new InvalidOperationException("Source is in status " + this.Status.ToString());

            if (this.Status == LiveSourceStatus.RecordingPreparing || this.Status == LiveSourceStatus.RecordingPrepared)
                throw new InvalidOperationException("Source is already recording");

            if (!session.TryValidateRecording(false, true))
                trace.Warning("Start analyze failed");

            Status = LiveSourceStatus.RecordingPreparing;

            // Child instances record relative to the master, with the sibling index added to the
            // file name. A parent with slaves records the master reference with a prefixed path. A
            // standalone instance records locally as full master.
            CaptureOptions kind = CaptureOptions.LocalFullMaster;

            if (IsLiveOnChild)
            {
                kind = CaptureOptions.DistributedRelativeOnChild;
                videoFileName = FileNameHelper.GetPostfixedFileName(videoFileName, orderIndexAmongSiblings.Value);
            }
            else if (IsLiveOnParent)
            {
                kind = CaptureOptions.DistributedMasterReference;
                videoFileName = FileNameHelper.GetPrefixedPath(videoFileName);
            }

            ViewModelHelper.BeginInvokeOnMainThread(
                async () =>
                {
                    try
                    {
                        // On success the status becomes RecordingPrepared, but only if it is still
                        // RecordingPreparing. On failure OnRecordingError sets it back to
                        // Broadcasting or null.
                        await Task.Run(() => this.session.SaveToFile(videoFileName, kind, recordingId));

                        this.ChangeStatus(LiveSourceStatus.RecordingPrepared, LiveSourceStatus.RecordingPreparing);
                    }
                    catch (Exception ex)
                    {
                        OnRecordingError(ex.Message);
                    }
                });
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and moves straight to Recording.
        /// </summary>
        void ILiveSource.TriggerRecording()
        {
            if (this.status != LiveSourceStatus.RecordingPrepared)
                throw new InvalidOperationException("Source is in status " + this.status);

            this.session.RunRecording();
            this.Status = LiveSourceStatus.Recording;
        }

        /// <summary>
        /// Despite its name, this finishes a recording. It is allowed from RecordingPrepared or
        /// Recording and sets RecordingStopping at once. On the main thread it collects the
        /// results, then returns to Broadcasting if the recorder still broadcasts, otherwise to
        /// null.
        /// </summary>
        void ILiveSource.Open()
        {
            if (this.Status != LiveSourceStatus.RecordingPrepared && this.Status != LiveSourceStatus.Recording)
                throw new InvalidOperationException("Source is in status " + this.Status);

            this.Status = LiveSourceStatus.RecordingStopping;

            ViewModelHelper.BeginInvokeOnMainThread(
                () =>
                {
                    try
                    {
                        session.CollectResults();

                        var newStatus = recorderManager.IsBroadcasting ?
                            LiveSourceStatus.Broadcasting : default(LiveSourceStatus?);
                        this.ChangeStatus(newStatus, LiveSourceStatus.RecordingStopping);
                    }
                    catch (Exception ex)
                    {
                        OnRecordingError(ex.Message);
                    }
                });
        }

        /// <summary>
        /// Deletes one file, but only when its extension matches the image file types and its full
        /// path lies inside the recorder's target directory.
        /// </summary>
        void ILiveSource.SendCommand(string videoFullPathName)
        {
            // Check for safety
            if (!ImageFileTypes.Default.IsMatchingExtension(videoFullPathName))
                throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382278013));

            // The trailing separator stops a sibling folder from matching. For example, with
            // target "C:\Rec", the prefix "C:\Rec\" rejects "C:\Records\a.jpg". The comparison
            // ignores case.
            string directory = recorderManager.GetTargetDirectory().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(videoFullPathName).StartsWith(directory, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentOutOfRangeException(nameof(videoFullPathName));

            File.Delete(videoFullPathName);
        }

        #endregion

        /// <summary>
        /// Serves the secondary video channel over a single TcpConnection. It remembers the adapter
        /// and port so Restart can listen again.
        /// </summary>
        private sealed class VideoStreamingServer : IStreamEndpoint, IDisposable
        {
            private NetworkAdapterInfo networkAdapter;
            private int port;
            private TcpConnection server = new TcpConnection();

            public IPEndPoint EndPoint { get { return this.server.GetLocalEndPoint(); } }

            public Stream Stream { get { return this.server.GetStream(); } }

            public void Dispose()
            {
                this.server.Dispose();
            }

            /// <summary>
            /// On success the stored port becomes the port actually bound. On failure only a
            /// warning is logged and the preferred port is kept.
            /// </summary>
            public void Start(NetworkAdapterInfo networkAdapter, int preferredPort)
            {
                this.networkAdapter = networkAdapter;
                this.port = preferredPort;

                if (this.server.StartListening(networkAdapter, preferredPort, 3))
                {
                    this.port = this.server.GetLocalEndPoint().Port;
                    return;
                }

                trace.Warning(EncryptedResourceLoader.GetString(382279589));
            }

            /// <summary>
            /// Disposes the connection and listens again on the same adapter and stored port,
            /// passing 0 instead of the 3 that Start passes.
            /// </summary>
            public void Restart()
            {
                this.server.Dispose();

                if (!this.server.StartListening(this.networkAdapter, this.port, 0))
                    trace.Warning(EncryptedResourceLoader.GetString(382279635));
            }
        }
    }
}
