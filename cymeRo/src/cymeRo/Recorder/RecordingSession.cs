/*
 * Runs one recording or stopwatch session across the local recorder, reached through the session
 * manager, and any attached remote slaves. Prepare validates the output path, each recorder's
 * readiness, frame rate, frame timing spread and free disk space, and stores the chosen path and
 * FPS. PrepareOutputFiles then sets up the local pipe and per-slave files, and StartRecording or
 * PrepareStopwatch starts everything against one shared time offset. StopRecording collects one
 * result per slave for GetRecordResults, and Dispose tears everything down. Shared fields that
 * several tasks and event handlers touch are guarded by a single lock object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cytaRia;
using cymeRo.Communication.Distributed;
using cymeRo.Communication.Distributed.MainOperations;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;
using cymeRo.Recorder.Managers;
using cymeRo.ViewModel;

namespace cymeRo.Recorder
{
    /// <summary>
    /// The recording session.
    /// </summary>
    internal sealed class RecordingSession : IDisposable
    {
        /// <summary>
        /// The session manager.
        /// </summary>
        private readonly SessionManager _manager;

        /// <summary>
        /// All slaves.
        /// </summary>
        private readonly ClientSlave[] _slaves;

        /// <summary>
        /// A value indicating whether some slaves is attached.
        /// </summary>
        private readonly bool _hasSlaveSlaves;

        /// <summary>
        /// The video mode of main slave.
        /// </summary>
        private readonly VideoMode _videoMode;

        /// <summary>
        /// The broadcast resynced time.
        /// </summary>
        private readonly IChronometer _chronometer;

        /// <summary>
        /// The record path. Lock before write from any thread.
        /// </summary>
        private string _recordPath;

        /// <summary>
        /// The FPS. Lock before read/write from any thread.
        /// </summary>
        private double _fps;

        /// <summary>
        /// The recording failed status. Lock before read/write from any thread.
        /// </summary>
        private RecordingEventArgs _recordingFailArgs;

        /// <summary>
        /// The recording stopped results. Lock before read/write from any thread.
        /// </summary>
        private RecordingResult[] _stopRecordingResults;

        /// <summary>
        /// The range broadcasting or recording flag. Lock before read/write from any thread.
        /// </summary>
        private bool _isRecording;

        /// <summary>
        /// A value indicating whether this instance was prepared for stopwatch.
        /// </summary>
        private readonly bool _forStopwatch;

        /// <summary>
        /// Occurs when the broadcasting fails.
        /// </summary>
        public event EventHandler<ErrorEventArgs> BroadcastingError;

        /// <summary>
        /// Occurs when the recording fails.
        /// </summary>
        public event EventHandler<ErrorEventArgs> RecordingError;

        /// <summary>
        /// The critical section locker.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// The recording filenames of all video recorders.
        /// </summary>
        private readonly Dictionary<ClientSlave, string> _videoRecFilenames = new Dictionary<ClientSlave, string>();

        /// <summary>
        /// Static so all sessions log under the RecordingSession type.
        /// </summary>
        private static readonly TraceWriter Trace = new TraceWriter(typeof(RecordingSession));

        /// <summary>
        /// Initializes a new instance of the <see cref="RecordingSession" /> class.
        /// </summary>
        /// <param name="manager">The session manager.</param>
        /// <param name="slaves">All slaves.</param>
        /// <param name="chronometer">The chronometer.</param>
        /// <param name="forStopwatch">A value indicating whether this instance was prepared for stopwatch.</param>
        public RecordingSession(SessionManager manager, ClientSlave[] slaves, IChronometer chronometer, bool forStopwatch)
        {
            _manager = manager;
            _slaves = slaves;
            // Fixed at construction, so HasSlaves and the distributed and standalone choices below
            // never change during the session, even if slaves later drop out.
            _hasSlaveSlaves = _slaves.Length > 0;
            // Only the first entry of the preferred video modes is kept; it is passed to every
            // slave in PrepareSlave.
            _videoMode = manager.Preferences.VideoMode.First();
            _chronometer = chronometer;
            _forStopwatch = forStopwatch;
        }

        /// <summary>
        /// Closes all used resources and stops recording process on slaves.
        /// </summary>
        public void Dispose()
        {
            // Dispose is how a session ends, whether it finished normally or was cancelled before
            // recording.
            Trace.Information("COUNDOWN FOR RECORDING IS DROPPED!");

            // The stop call is wrapped so that the handlers are still detached and the slaves
            // still released when the manager fails to stop; the failure is only logged.
            try
            {
                if (_forStopwatch)
                {
                    _manager.StopStopwatch();
                }
                else
                {
                    _manager.StopRecording();
                }
            }
            catch (Exception ex)
            {
                Trace.Warning(ex, "Failed to stop the recording properly!");
            }
            finally
            {
                // Detaches exactly the handlers that PrepareStopwatch or StartRecording attached
                // for this mode, so a disposed session no longer raises events.
                if (_forStopwatch)
                {
                    _manager.StopBroadcasting -= OnBroadcastingStopped;
                }
                else
                {
                    _manager.RecordingStopped -= OnRecordingStopped;
                    _manager.RecordingFailed -= OnRecordingFailed;
                }
            }

            // Slaves are released after the local side is stopped.
            foreach (var slave in _slaves)
            {
                DisposeSlave(slave);
            }
        }

        /// <summary>
        /// Slaves still in Ready are left untouched, so a connection that is ready for the next
        /// session is kept. Any other slave is tried back into preview; only when that is
        /// impossible, or its status is the default value, is it disposed and its disconnection
        /// awaited. Its RecordingFailed handler is always removed, even when an exception is
        /// logged.
        /// </summary>
        private void DisposeSlave(ClientSlave slave)
        {
            // Connection to video recorders was kept only in Ready state (otherwise it becomes unavailable for local process);
            if (slave.Status != SlaveStatus.Ready)
            {
                try
                {
                    using (slave.RegisterWcfOperation())
                    {
                        // Starts as true so a slave whose status is the default value goes
                        // straight to disposal without a preview attempt.
                        var doDispose = true;

                        if (slave.Status != default(SlaveStatus))
                        {
                            // A slave that accepts preview mode stays alive for reuse; one that
                            // refuses is logged and disposed below.
                            if (slave.SwitchToPreview())
                            {
                                doDispose = false;
                            }
                            else
                            {
                                Trace.Warning("Unable to disable live mode on {0}!", slave.SlaveConfiguration.HostName);
                            }
                        }

                        if (doDispose)
                        {
                            // ... here slaves will be disposed;
                            slave.Dispose();

                            // Wait a bit for NamedPipeConnection objects to recognize the stop;
                            if (!slave.WaitDisconnection())
                            {
                                Trace.Warning("Unable to finish the preview properly on {0}!",
                                    slave.SlaveConfiguration.HostName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.Warning(ex, "Exception while disposing the slave from client {0}", slave.SlaveConfiguration.HostName);
                }
                finally
                {
                    slave.RecordingFailed -= OnSlaveRecordingFailed;
                }
            }
        }

        /// <summary>
        /// Determines whether the process has the connected slaves.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the process has the connected slaves.
        /// </returns>
        public bool HasSlaves()
        {
            // Returns the value computed in the constructor, true when the slaves array is not
            // empty.
            return _hasSlaveSlaves;
        }

        /// <summary>
        /// Gets the video mode of main slave.
        /// </summary>
        public VideoMode VideoMode { get { return _videoMode; } }

        /// <summary>
        /// Gets the record path.
        /// </summary>
        /// <returns>The filename.</returns>
        public string GetRecordPath()
        {
            // Lock for the read because CheckOutputExisting may write the path from another
            // thread.
            lock (_locker)
            {
                return _recordPath;
            }
        }

        /// <summary>
        /// Prepares the recorder.
        /// </summary>
        /// <param name="throwOnError">if set to <c>true</c> exceptions allowed, otherwise method will be terminated with <c>false</c> return value.</param>
        /// <param name="unattendedMode">if set to <c>true</c> the call will causes no user interaction.</param>
        /// <returns>The method result.</returns>
        public bool Prepare(bool throwOnError, bool unattendedMode)
        {
            // Each check below either returns false or, when throwOnError is true, throws an
            // ApplicationException. The order matters: the path must be stored before output files
            // are set up, and the free space measured during the statistics step feeds the last
            // check.
            if (_manager.MainSlave == null)
            {
                if (throwOnError)
                {
                    throw new ApplicationException("The main slave was not defined!");
                }

                return false;
            }

            // Ensures that the output file can be written;
            if (!CheckOutputExisting(throwOnError))
            {
                // A refusal to overwrite an existing file stops preparation before any recorder is
                // queried.
                return false;
            }

            // Gets the record info of all slaves and ensures that the slave can record;
            long freeSpace;
            // Also asks the manager for disk space, so freeSpace is only meaningful when this call
            // succeeds.
            if (!FillSlavesFpsAndStatus(throwOnError, out freeSpace, unattendedMode))
            {
                return false;
            }

            // Ensures that the free space is enough;
            if (!CheckFreeSpace(freeSpace, throwOnError))
            {
                // Reached only when every earlier check passed or was confirmed by the user.
                return false;
            }

            return true;
        }

        private bool FillSlavesFpsAndStatus(bool throwOnError, out long freeSpace, bool unattendedMode)
        {
            // Assigned first so the out parameter has a value even when an exception leaves this
            // method early.
            freeSpace = 0;

            // Looks thru all slaves;
            var t = new double[_slaves.Length + 1];
            // Array t has one extra slot at the end for the local recorder's rate, so its minimum
            // covers every recorder and is never taken over an empty array. Array fr holds only
            // slave values.
            var fr = new TimeSpan[_slaves.Length];
            // Only ApplicationException, which FillSlaveFpsAndStatus throws for a faulty slave, is
            // turned into a message or false result; other exceptions propagate.
            try
            {
                // The local statistics are gathered first; a failure here prevents any slave from
                // being queried.
                _manager.GetStatistics(out t[t.Length - 1], out freeSpace);

                for (var index = 0; index < _slaves.Length; index++)
                {
                    FillSlaveFpsAndStatus(_slaves[index], out t[index], out fr[index]);
                }
            }
            catch (ApplicationException aex)
            {
                Trace.Information("Exception while trying prepare one of the recorders: {0}", aex.Message);

                if (throwOnError)
                {
                    throw;
                }

                // In interactive mode the slave's fault text is shown to the user and preparation
                // reports false.
                ViewModelHelper.SafeShowError(ViewModels.Resources.Caption, aex.Message);
                return false;
            }

            // Ensures that the all recorders are prepared and report statistics;
            if (!CheckFps(t.Min(), throwOnError, unattendedMode))
            {
                // The slowest recorder decides: with slave rates 30 and 29 and a local rate of 25,
                // 25 is checked.
                return false;
            }

            // The length test skips the RAM check when there are no slaves, because Max throws on
            // an empty sequence; otherwise the largest value among the slaves is checked.
            if (((fr.Length) > 0) && (!CheckFreeRam(fr.Max(), throwOnError, unattendedMode)))
            {
                return false;
            }

            return true;
        }

        private bool CheckOutputExisting(bool throwOnError)
        {
            // The candidate name is derived from the manager's video path and is checked for an
            // existing file before use.
            var path = FileHelper.RandomFilenameForSearch(_manager.GetVideoPath());
            if (File.Exists(path))
            {
                // With throwOnError set, an existing file is accepted without a prompt and will be
                // overwritten; only the interactive path can reject it.
                if (!(throwOnError || ViewModelHelper.SafeAskConfirmation(ViewModels.Resources.Caption, ViewModels.Resources.ConfirmOverwrite, true)))
                {
                    Trace.Information("Rejected to change the record path because file already occupied");
                    return false;
                }
            }

            // Lock for the write because GetRecordPath, SetPath and PrepareOutputFiles read it.
            lock (_locker)
            {
                _recordPath = path;
            }

            return true;
        }

        /// <summary>
        /// Throws ApplicationException, carrying the slave's host name, for the first failed rule:
        /// status not Ready or LiveMode, zero frame rate, or calibration not evaluated. Only a
        /// slave passing all three yields its frame rate and RunawayForce value.
        /// </summary>
        private static void FillSlaveFpsAndStatus(ClientSlave slave, out double t, out TimeSpan fr)
        {
            if ((!(slave.Status == SlaveStatus.Ready)) && (!(slave.Status == SlaveStatus.LiveMode)))
            {
                throw new ApplicationException(string.Format(ViewModels.Resources.RecorderFault, slave.SlaveConfiguration.HostName));
            }

            if (slave.FramesPerSecond == 0)
            {
                throw new ApplicationException(string.Format(ViewModels.Resources.SlaveHardwareFaultInfo, slave.SlaveConfiguration.HostName));
            }

            if (!slave.DistributedCalibrationData.IsEvaluated)
            {
                throw new ApplicationException(string.Format(ViewModels.Resources.SlaveNotCalibratedInfo, slave.SlaveConfiguration.HostName));
            }

            t = slave.FramesPerSecond;
            fr = slave.RunawayForce;
        }

        private bool CheckFps(double fps, bool throwOnError, bool unattendedMode)
        {
            // The description names either the stopwatch or the recorder in the messages below,
            // depending on the session mode.
            var recDescr = _forStopwatch ? ViewModels.Resources.StopwatchDesc : ViewModels.Resources.RecorderDesc;

            var videoFps = _manager.Preferences.VideoMode.FramesPerSecond;
            lock (_locker)
            {
                // The preferred video rate is stored first; it stays the session rate unless the
                // user accepts the lower measured rate below.
                _fps = videoFps;
            }

            // Tolerates a shortfall of up to one frame per second: with a preferred 30 fps, a
            // measured 29.5 passes, while 28.5 (a difference of 1.5) goes on to the checks below.
            // A measured rate above the preferred one always passes.
            if (videoFps - fps > 1)
            {
                // Unattended sessions only log the shortfall and keep the preferred rate.
                if (unattendedMode)
                {
                    Trace.Information(string.Format(ViewModels.Resources.FpsValueIgnoredInfo, recDescr, fps));
                    return true;
                }

                // With slaves attached, a lower rate is never accepted; it is reported as an
                // error, or thrown when throwOnError is set.
                if (HasSlaves())
                {
                    // It does not have the reason use record fps as primary in this case;
                    Trace.Information("The record fps is forced to video mode fps.");

                    if (throwOnError)
                    {
                        throw new ApplicationException(string.Format(ViewModels.Resources.FpsValueForseInfo, fps));
                    }
                    else
                    {
                        ViewModelHelper.SafeShowError(ViewModels.Resources.Caption, ViewModels.Resources.FpsValueForseConfirmation);
                        return false;
                    }
                }

                // Only a standalone, interactive session can switch to the measured rate, and only
                // when the user confirms it.
                if ((!throwOnError) && (ViewModelHelper.SafeAskConfirmation(ViewModels.Resources.Caption, String.Format(ViewModels.Resources.FpsValueConfirmation, recDescr), true)))
                {
                    lock (_locker)
                    {
                        // From here SetPath, SetOutputStream, SetOutputPipe and PrepareOutputFiles
                        // use the lower measured rate.
                        _fps = fps;
                    }
                }
                else
                {
                    // Reached on refusal or when throwOnError is set; the description is reused
                    // for the log line.
                    recDescr = _forStopwatch ? ViewModels.Resources.StopwatchFailInfo : ViewModels.Resources.RecordingFailInfo;
                    Trace.Information(recDescr + ViewModels.Resources.RecordingFailSuffix);

                    if (throwOnError)
                    {
                        throw new ApplicationException(string.Format(ViewModels.Resources.StatusFrameRateFail, fps));
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private bool CheckFreeRam(TimeSpan fr, bool throwOnError, bool unattendedMode)
        {
            var fps = _manager.Preferences.VideoMode.FramesPerSecond;

            // The largest slave value is compared with one frame interval: at 30 fps the limit is
            // 1/30 s, about 33.3 ms, so a value of 40 ms fails. Unattended, slave and standalone
            // sessions are then handled like the frame rate check.
            if (fr > TimeSpan.FromSeconds(1.0 / fps))
            {
                var message = string.Format(ViewModels.Resources.FramesDifferenceInfo, fr.TotalMilliseconds);

                if (unattendedMode)
                {
                    Trace.Information(message);
                    return true;
                }

                if (HasSlaves())
                {
                    if (throwOnError)
                    {
                        throw new ApplicationException(message);
                    }
                    else
                    {
                        ViewModelHelper.SafeShowError(ViewModels.Resources.Caption, message);
                        return false;
                    }
                }

                // Standalone sessions may continue if the user confirms; throwOnError always stops
                // here.
                if ((throwOnError) || (!ViewModelHelper.SafeAskConfirmation(ViewModels.Resources.Caption, message + ViewModels.Resources.FramesDifferenceConfirmation, true)))
                {
                    Trace.Information(ViewModels.Resources.RamIsNotFreeInfo);

                    if (throwOnError)
                    {
                        throw new ApplicationException(message);
                    }

                    return false;
                }
            }

            return true;
        }

        private bool CheckFreeSpace(long freeSpace, bool throwOnError)
        {
            // 0x1F400000 is 524,288,000 bytes, which is 500 × 1024 × 1024.
            const long MinFreeSpace = 0x1F400000; // 500 MB

            // A negative value is accepted as passing. For example, 400 MB free fails and leads to
            // the throw or the prompt, while 600 MB free passes.
            if ((freeSpace < 0) || (freeSpace >= MinFreeSpace))
            {
                return true;
            }

            if (throwOnError)
            {
                throw new ApplicationException(string.Format(ViewModels.Resources.FreeSpaceSmallInfo, Formatter.RoundByteLength(freeSpace, false)));
            }

            // The user may still choose to record with little free space; only a refusal returns
            // false.
            if (!ViewModelHelper.SafeAskConfirmation(ViewModels.Resources.Caption, string.Format(ViewModels.Resources.FreeSpaceConfirmation, Formatter.RoundByteLength(freeSpace, true)), true))
            {
                Trace.Information(ViewModels.Resources.FreeSpaceInfo);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the recorder properties.
        /// </summary>
        /// <param name="framePassed">if set to <c>true</c> the first.</param>
        public void SetPath(bool framePassed)
        {
            string path;
            double fps;

            // The path and rate are copied under the lock and the manager is called afterwards, so
            // the lock is not held during the manager call.
            lock (_locker)
            {
                fps = _fps;
                path = _recordPath;
            }

            _manager.SetPath(path, fps, framePassed);
        }

        /// <summary>
        /// Sets the output stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="framePassed">if set to <c>true</c> the first.</param>
        public void SetOutputStream(Stream stream, bool framePassed)
        {
            double fps;

            // Same snapshot pattern as SetPath; only the rate is needed because the caller
            // supplies the stream.
            lock (_locker)
            {
                fps = _fps;
            }

            _manager.SetPath(stream, fps, framePassed);
        }

        /// <summary>
        /// Sets the output pipe.
        /// </summary>
        /// <param name="outPipeName">Name of the out pipe, relative to the record folder.</param>
        /// <param name="pipeType">Type of the pipe.</param>
        /// <param name="dataNaming">Naming scheme for output videos.</param>
        public void SetOutputPipe(string outPipeName, OutputPipeType pipeType, string dataNaming)
        {
            double fps;
            string path;

            lock (_locker)
            {
                fps = _fps;
                // The pipe name is resolved against the record path's folder, so it must be called
                // after Prepare has stored a path.
                path = Path.Combine(Path.GetDirectoryName(_recordPath), outPipeName);
            }

            _manager.SetOutputPipe(path, fps, pipeType, dataNaming);
        }

        /// <summary>
        /// Prepares the output files.
        /// </summary>
        public void PrepareOutputFiles()
        {
            string path;
            double fps;

            lock (_locker)
            {
                path = _recordPath;
                fps = _fps;
            }

            // With slaves, the local settings output gets a slave-specific extension from
            // FileHelper.ToSlaveExtension; standalone sessions write to the record path itself.
            var settingsFilename = _hasSlaveSlaves ? FileHelper.ToSlaveExtension(path) : path;

            // Prepares slaves by video files;
            var tasks = new List<Task>();

            // A naming scheme is only produced for distributed sessions; standalone sessions pass
            // null.
            var dataNaming = HasSlaves() ? VideoNaming.GetScheme(false) : null;

            // The local pipe is set up in parallel with the slave preparation below, in
            // distributed or standalone mode to match whether slaves exist.
            tasks.Add(Task.Run(() => _manager.SetOutputPipe(settingsFilename, fps,
                HasSlaves() ? OutputPipeType.Distributed : OutputPipeType.Standalone, dataNaming)));

            // Each slave gets a file name built from the record file name and its index in the
            // slaves array, so slaves at different indexes get separate names.
            var fileName = Path.GetFileName(path);
            for (var index = 0; index < _slaves.Length; index++)
            {
                var slave = _slaves[index];
                var slaveRecordPath = FileHelper.ToSlavePrefixAndIndex(fileName, index);
                lock (_locker)
                {
                    // The full path next to the settings file is stored for
                    // ReceiveSlaveRecordingResult, which looks it up by slave; the slave itself
                    // receives only the file name.
                    _videoRecFilenames[slave] = Path.Combine(Path.GetDirectoryName(settingsFilename), slaveRecordPath);
                }

                // The slave and slaveRecordPath variables are declared inside the loop, so each
                // task captures its own values.
                tasks.Add(Task.Run(() => PrepareSlave(slave, slaveRecordPath, dataNaming)));
            }

            // Blocks until the local pipe and every slave are ready; a failure on any of them
            // surfaces as an exception here.
            WaitAll(tasks, "Errors while preparing video files on slaves.");
        }

        private void PrepareSlave(ClientSlave slave, string slaveRecordPath, string dataNaming)
        {
            // Success needs all three: the slave accepts the browser setup, the wait on
            // RecordingPreparing returns true, and the slave then reports RecordingPrepared; any
            // other outcome throws.
            if (slave.PrepareBrowser(VideoMode, slaveRecordPath, _fps, dataNaming) &&
                slave.WaitStatus(SlaveStatus.RecordingPreparing) && slave.Status == SlaveStatus.RecordingPrepared)
            {
                return;
            }

            throw new ApplicationException($"Failed to to prepare all local slaves for record at {slave.SlaveConfiguration.HostName}");
        }

        /// <summary>
        /// Determines whether the recording or the stopwatch was started.
        /// </summary>
        /// <returns><c>true</c> if started.</returns>
        public bool IsRecording()
        {
            lock (_locker)
            {
                return _isRecording;
            }
        }

        /// <summary>
        /// Prepares the stopwatch on this instance.
        /// </summary>
        /// <param name="stages">The stopwatch stages.</param>
        /// <param name="speed">The stopwatch speed.</param>
        public void PrepareStopwatch(StopwatchStage[] stages, float speed)
        {
            // Read once so the chronometer passed on is shifted back by the value it had at this
            // moment.
            var timeOffset = _chronometer.Value;

            // All slaves are registered for the duration of the stopwatch setup.
            using (RegisterWcfOperation())
            {
                _manager.StopBroadcasting += OnBroadcastingStopped;
                _manager.PrepareStopwatch(Chronometers.Shift(_chronometer, -timeOffset), stages, speed);
            }

            lock (_locker)
            {
                // Set only after the manager call returns; IsRecording reports true for both the
                // stopwatch and the recording.
                _isRecording = true;
            }
        }

        /// <summary>
        /// Starts the actual recording.
        /// </summary>
        public void StartRecording()
        {
            // One offset is read before any task starts, so every slave and the local recorder are
            // started against the same time origin.
            var timeOffset = _chronometer.Value;

            // Starts slaves;
            var tasks = new List<Task>();
            using (RegisterWcfOperation())
            {
                // Stopwatch sessions start only the local side; slaves are started only for
                // recordings.
                if (!_forStopwatch)
                {
                    tasks.AddRange(_slaves.Select(a => Task.Run(() => StartSlave(a, timeOffset))));
                }

                // Handlers are attached before the manager starts so a failure or stop raised
                // during the start is not missed.
                tasks.Add(Task.Run(() =>
                {
                    // Starts local recorder after slaves;
                    _manager.RecordingFailed += OnRecordingFailed;
                    _manager.RecordingStopped += OnRecordingStopped;
                    _manager.StartRecording(Chronometers.Shift(_chronometer, -timeOffset));
                }));

                // Waiting inside the scope keeps every slave registered until all starts have
                // finished or failed.
                WaitAll(tasks, "Errors while starting video recording on slaves.");
            }

            // Left false when WaitAll throws, so a failed start does not report as recording.
            lock (_locker)
            {
                _isRecording = true;
            }
        }

        private IDisposable RegisterWcfOperation()
        {
            // Registers every slave in the session together and releases them together when the
            // scope is disposed.
            return new WcfOperationScope(_slaves);
        }

        private void StartSlave(ClientSlave slave, TimeSpan timeOffset)
        {
            // Attached before the start request so a failure during startup reaches
            // OnSlaveRecordingFailed; ReceiveSlaveRecordingResult and DisposeSlave remove it.
            slave.RecordingFailed += OnSlaveRecordingFailed;

            // Success needs the start call to return true, the wait on RecordingPrepared to return
            // true, and the slave to then report Recording; otherwise an ApplicationException
            // naming the host is thrown.
            if (slave.StartRecording(timeOffset) &&
                slave.WaitStatus(SlaveStatus.RecordingPrepared) && slave.Status == SlaveStatus.Recording)
            {
                return;
            }

            throw new ApplicationException(string.Format("Failed to start the recording at {0}", slave.SlaveConfiguration.HostName));
        }

        /// <summary>
        /// Stops recording. A result of the blocking method <see cref="GetRecordResults" /> will be fetched.
        /// </summary>
        public void StopRecording()
        {
            var tasks = new List<Task>();
            // The local stop runs in parallel with collecting the slave results.
            tasks.Add(Task.Run(() => _manager.StopRecording()));

            if (!_forStopwatch)
            {
                // Slave results are only collected for recordings, matching StartRecording, which
                // starts slaves only outside stopwatch mode.
                var recordingResultTasks = _slaves.Select(a => Task.Run(() => ReceiveSlaveRecordingResult(a)));
                tasks.AddRange(recordingResultTasks);
            }

            // ReceiveSlaveRecordingResult turns its errors into result entries, so slave faults
            // are reported per result rather than through this wait.
            WaitAll(tasks, "Errors while stopping video recording on slaves.");

            lock (_locker)
            {
                // OfType keeps only tasks whose type is Task<RecordingResult>, which includes
                // every slave result task; a stopwatch session therefore stores an empty array
                // when the local stop task is not of that type. Before this runs, GetRecordResults
                // returns null.
                _stopRecordingResults =
                    tasks.OfType<Task<RecordingResult>>().Select(a => a.Result).ToArray();
            }
        }

        private RecordingResult ReceiveSlaveRecordingResult(ClientSlave slave)
        {
            string path;
            lock (_locker)
            {
                // The path was stored by PrepareOutputFiles, which must have run for this slave.
                path = _videoRecFilenames[slave];
            }

            try
            {
                // Detached first so status changes during the stop are not reported as recording
                // errors.
                slave.RecordingFailed -= OnSlaveRecordingFailed;
                if (slave.Status == SlaveStatus.Recording)
                {
                    // A stop is only requested from a slave still recording; the wait happens only
                    // when the request was accepted.
                    if (slave.RequestFinishRecording())
                    {
                        slave.WaitStatus(SlaveStatus.RecordingStopping);
                    }
                }

                // The slave must reach RecordingStopped and deliver its stopped status; otherwise
                // a malfunction error naming the host is raised and caught below.
                if (slave.Status != SlaveStatus.RecordingStopped || !slave.ObtainStoppedStatus(
                    out var file,
                    out var statistics,
                    out var ex))
                {
                    throw new ApplicationException(string.Format(ViewModels.Resources.RecordingMalfunctionFault, slave.SlaveConfiguration.HostName));
                }

                return new RecordingResult(slave, path, file, statistics, ex);
            }
            catch (ApplicationException ex)
            {
                // Application errors, including the one thrown above, become a result with no
                // output file or statistics instead of failing the whole stop.
                return new RecordingResult(slave, path, null, null, ex);
            }
            catch (Exception ex)
            {
                Trace.Warning(ex, "Exception while finishing the recorder {0}", slave.SlaveConfiguration.HostName);
                // Any other exception is logged and wrapped in the same malfunction message,
                // keeping the original as the inner exception.
                var exx = new ApplicationException(string.Format(ViewModels.Resources.RecordingMalfunctionFault, slave.SlaveConfiguration.HostName), ex);
                return new RecordingResult(slave, path, null, null, exx);
            }
        }

        private void OnRecordingFailed(object sender, RecordingEventArgs args)
        {
            lock (_locker)
            {
                // Shares the field with OnRecordingStopped, so GetRecordingFailStatus returns
                // whichever of the two events arrived last.
                _recordingFailArgs = args;
            }
        }

        public void StopStopwatch()
        {
            // Only asks the manager; handlers stay attached until Dispose.
            _manager.StopStopwatch();
        }

        public RecordingEventArgs GetRecordingFailStatus()
        {
            lock (_locker)
            {
                return _recordingFailArgs;
            }
        }

        public IReadOnlyCollection<RecordingResult> GetRecordResults()
        {
            lock (_locker)
            {
                // Returns null until StopRecording has finished storing the results.
                return _stopRecordingResults;
            }
        }

        /// <summary>
        /// Immutable outcome for one slave: the expected record path, the file and statistics the
        /// slave reported, and the error when it failed. A failed result has null output file and
        /// statistics.
        /// </summary>
        public sealed class RecordingResult
        {
            private readonly ClientSlave _slave;
            private readonly string _recordFilename;
            private readonly string _outputFilename;
            private readonly VideoRecordStatistics _statistics;
            private readonly Exception _error;

            /// <summary>
            /// The inputFilename argument is stored as the record file name and returned by
            /// GetRecordFilenameNoExtension.
            /// </summary>
            public RecordingResult(ClientSlave slave, string inputFilename, string outputFilename,
                VideoRecordStatistics statistics, Exception error)
            {
                _slave = slave;
                _outputFilename = outputFilename;
                _recordFilename = inputFilename;
                _statistics = statistics;
                _error = error;
            }

            public ClientSlave GetSlave()
            {
                return _slave;
            }

            public string GetOutputFilename()
            {
                return _outputFilename;
            }

            public string GetRecordFilenameNoExtension()
            {
                return _recordFilename;
            }

            public VideoRecordStatistics Statistics { get { return _statistics; } }

            public Exception GetError()
            {
                return _error;
            }
        }

        /// <summary>
        /// Carries only a message text, so subscribers of BroadcastingError and RecordingError get
        /// no exception object.
        /// </summary>
        public sealed class ErrorEventArgs : EventArgs
        {
            private readonly string _message;

            public ErrorEventArgs(string message)
            {
                _message = message;
            }

            public string ErrorMessage
            {
                get { return _message; }
            }
        }

        private void OnRecordingStopped(object sender, RecordingEventArgs e)
        {
            lock (_locker)
            {
                // The stop arguments are stored in the same field as failures, so a later stop
                // replaces an earlier failure.
                _recordingFailArgs = e;
            }

            // RecordingError is raised only when the stop carried an error; a clean stop only
            // updates the stored status.
            if (e.Error != null)
            {
                DelegateHelper.RaiseEvent(this, RecordingError,
                        new ErrorEventArgs(e.Error.Message));
            }
        }

        private void OnBroadcastingStopped(object sender, BroadcastingEventArgs e)
        {
            // Broadcasting stops without an error raise nothing.
            if (e.Error != null)
            {
                DelegateHelper.RaiseEvent(this, BroadcastingError, new ErrorEventArgs(e.Error.Message));
            }
        }

        private void OnSlaveRecordingFailed(object sender, EventArgs e)
        {
            // The sender is cast directly, so this handler must only be attached to ClientSlave
            // events, as StartSlave does.
            var slave = (ClientSlave)sender;

            // A slave at its default status gets one message, one in any other state except
            // Recording gets another, and a slave still recording raises nothing.
            if (slave.Status == default(SlaveStatus))
            {
                var message = string.Format(ViewModels.Resources.RecordingPreparingBad, slave.SlaveConfiguration.HostName);
                DelegateHelper.RaiseEvent(this, RecordingError, new ErrorEventArgs(message));
            }
            else if (slave.Status != SlaveStatus.Recording)
            {
                var message = string.Format(ViewModels.Resources.RecordingPreparingFailed, slave.SlaveConfiguration.HostName);
                DelegateHelper.RaiseEvent(this, RecordingError, new ErrorEventArgs(message));
            }
        }

        private void WaitAll(IEnumerable<Task> tasks, string failMessage)
        {
            try
            {
                // Materialised once so the lazy Select sequences passed in start their tasks only
                // once.
                var taskArray = tasks.ToArray();
                // An empty list returns at once.
                if (taskArray.Length == 0)
                {
                    return;
                }

                Task.WaitAll(taskArray);
            }
            catch (AggregateException aex)
            {
                Trace.Warning(aex, failMessage);
                // ExceptionHelper.ThrowInner is given the aggregate first; the plain throw
                // rethrows the aggregate if that call returns.
                ExceptionHelper.ThrowInner(aex);
                throw;
            }
        }

        /// <summary>
        /// Registers every slave at construction and disposes each registration in Dispose, pairing
        /// with the per-slave registration used in DisposeSlave.
        /// </summary>
        private sealed class WcfOperationScope : IDisposable
        {
            private readonly IDisposable[] _operations;

            public WcfOperationScope(ClientSlave[] slaves)
            {
                _operations = slaves.Select(a => a.RegisterWcfOperation()).ToArray();
            }

            public void Dispose()
            {
                Array.ForEach(_operations, a => a.Dispose());
            }
        }
    }
}
