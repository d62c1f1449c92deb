/*
 * Coordinates one capture run across a main source and any number of connected slaves, from
 * pre-flight checks through start, stop and cleanup. TryValidateRecording must succeed first,
 * because it stores the output path and frame rate that the later steps read. DownloadAll then
 * prepares the main source and every slave in parallel and records each slave's target path.
 * RunRecording or RunTimedRecording starts them under one shared time offset, and CollectResults
 * stops them and gathers per-slave results. The keepSaving flag switches the main source between
 * recording and broadcasting calls, and Dispose returns every slave to a usable state.
 */
using cytaRia;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;
using cymeRo.Communication.Distributed.MainOperations;
using cymeRo.Recorder.Managers;
using cymeRo.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// The session owns a set of slave connections for the length of a run; only this class's methods
/// read or write its shared fields.
/// </summary>
sealed class RecordingSession : IDisposable
{
    /// <summary>
    /// Guards m_recordingFile, m_recordingFileFPS, laststate, m_slaveResults,
    /// m_scheduledSavingFinished and m_slaveFiles, which are written on Task.Run workers or event
    /// callbacks and read by callers on other threads.
    /// </summary>
    readonly object m_stateLock = new object();
    readonly RecordingSession3 m_mainSource;
    readonly SlaveConnection[] m_allWrappers;
    /// <summary>
    /// True when at least one slave was passed in; HasSlaves reports it and most checks branch on
    /// it.
    /// </summary>
    readonly bool m_distributed;
    readonly VideoMode m_videoMode;
    readonly IChronometer m_chronometer;
    /// <summary>
    /// Maps each slave to the local path its file is expected at; DownloadAll fills it and
    /// CollectResult reads it.
    /// </summary>
    readonly Dictionary<SlaveConnection, string> m_slaveFiles = new Dictionary<SlaveConnection, string>();
    string m_recordingFile;
    /// <summary>
    /// Frame rate used to record; CheckFPS first sets it from the video mode and may lower it to
    /// the slowest measured rate.
    /// </summary>
    double m_recordingFileFPS;
    RecordingEventArgs laststate;

    SlaveRecordingResult2[] m_slaveResults;
    /// <summary>
    /// Chooses the broadcasting calls on the main source (StopBroadcasting, broadcasting-failed
    /// handler) instead of the recording ones, and in RunRecording and CollectResults it leaves out
    /// the slave steps.
    /// </summary>
    bool m_keepSaving;
    /// <summary>
    /// Becomes true only after a run method finishes without an exception escaping; IsFinished
    /// reads it.
    /// </summary>
    bool m_scheduledSavingFinished;

    /// <summary>
    /// Error and broadcast-error handlers are kept in plain delegate fields and changed by
    /// compare-and-swap loops, not by event accessors.
    /// </summary>
    EventHandler<RecordingErrorEventArgs> EH_OnError;
    EventHandler<RecordingErrorEventArgs> EH_OnBroadcastError;

    public RecordingSession(RecordingSession3 mainSource, SlaveConnection[] slaves, IChronometer chronometer, bool keepSaving)
    {
        m_mainSource = mainSource;
        m_allWrappers = slaves;
        m_distributed = m_allWrappers.Length != 0;
        // Takes the first mode the source bundle's VideoMode sequence yields; Enumerable.First
        // throws if that sequence is empty.
        m_videoMode = Enumerable.First<VideoMode>(mainSource.GetSourceBundle().VideoMode);
        m_chronometer = chronometer;
        m_keepSaving = keepSaving;
    }

    private static readonly TraceWriter tw = new TraceWriter(typeof(RecordingSession));
    public void Dispose()
    {
        // The main source is stopped in the mode the session was built for, and the handlers are
        // detached in finally, so a failed stop still leaves no handler pointing at this session.
        tw.Information(EncryptedResourceLoader.GetString(382331089));
        try
        {
            if (m_keepSaving)
                m_mainSource.StopBroadcasting();
            else
                m_mainSource.StopRecording();
        }
        catch (Exception ex)
        {
            tw.Warning(ex, EncryptedResourceLoader.GetString(382287421));
        }
        finally
        {
            // Detaches exactly the handlers each mode attached: RunTimedRecording adds the
            // broadcasting-failed handler, and RunRecording adds the stopped and failed handlers.
            if (m_keepSaving)
                m_mainSource.RemoveBroadcastingFailed(OnBroadcastingFailed);
            else
            {
                m_mainSource.RemoveRecordingStopped(OnRecordingStopped);
                m_mainSource.RemoveRecordingFailed(OnRecordingFailed);
            }
        }

        // Every slave is reset after the main source, whether or not stopping the main source
        // threw.
        foreach (var item in m_allWrappers)
            DisposeRec(item);
    }

    /// <summary>
    /// Puts one slave back into a usable state. Slaves already Ready are left alone, and no status
    /// handler is detached from them. A connected slave is first asked to Reset. If Reset fails or
    /// the slave is not connected, the connection is disposed and started again. Any exception is
    /// logged rather than thrown, so one slave cannot stop the others from being reset.
    /// </summary>
    void DisposeRec(SlaveConnection item)
    {
        if (item.Status != SlaveStatus.Ready)
        {
            try
            {
                // The operation scope is held around the reset so that the whole sequence runs as
                // one scoped operation on this slave.
                using (item.EnterOperationScope())
                {
                    bool readyState = false;
                    if (item.Status != SlaveStatus.NotConnected)
                    {
                        if (item.Reset())
                            readyState = true;
                        else
                            tw.Warning(EncryptedResourceLoader.GetString(382287448), item.GetSlaveInfo().HostName);
                    }
                    if (!readyState)
                    {
                        item.Dispose();
                        if (!item.Start())
                            tw.Warning(EncryptedResourceLoader.GetString(382287477), item.GetSlaveInfo().HostName);
                    }
                }
            }
            catch (Exception ex)
            {
                tw.Warning(ex, EncryptedResourceLoader.GetString(382286228), item.GetSlaveInfo().HostName);
            }
            finally
            {
                // Runs even when the reset throws, so the status handler that StartSlave attached
                // is detached from every slave that was not Ready.
                item.RemoveStatusChanged(OnSlaveStatusChanged);
            }
        }
    }

    public bool HasSlaves()
    {
        return m_distributed;
    }

    public VideoMode VideoMode => m_videoMode;

    public string GetOutputPath()
    {
        lock (m_stateLock)
            return m_recordingFile;
    }

    /// <summary>
    /// Runs the pre-flight checks in a fixed order and stops at the first failure. The order
    /// matters because CheckFile stores the output path, CheckFPSAndDisk stores the frame rate and
    /// yields the free space that CheckSpace needs. When isForced is true, a failure throws
    /// ApplicationException instead of asking the user or returning false. isSecondary turns
    /// frame-rate and lag mismatches into log entries.
    /// </summary>
    public bool TryValidateRecording(bool isForced, bool isSecondary)
    {
        if (null == m_mainSource.GetFrameSources())
        {
            if (isForced)
                throw new ApplicationException(EncryptedResourceLoader.GetString(382286258));
            return false;
        }

        if (!CheckFile(isForced))
            return false;

        long free_space;
        if (!CheckFPSAndDisk(isForced, out free_space, isSecondary))
            return false;

        if (!CheckSpace(free_space, isForced))
            return false;

        return true;
    }

    /// <summary>
    /// Gathers the frame rate of the main source and of every slave, plus each slave's round-trip
    /// time. The main rate goes in the last slot: with two slaves, framerates has three entries,
    /// and index 2 is the main source. A slave that is not ready, reports zero FPS or has no
    /// evaluated background throws ApplicationException. That exception is logged and then either
    /// rethrown (forced) or shown to the user. Other exception types are not caught here.
    /// </summary>
    bool CheckFPSAndDisk(bool isForced, out long free_space, bool isSecondary)
    {
        free_space = 0L;
        double[] framerates = new double[m_allWrappers.Length + 1];
        TimeSpan[] lags = new TimeSpan[m_allWrappers.Length];
        try
        {
            m_mainSource.GetPerformanceStats(out framerates[framerates.Length - 1], out free_space);
            for (int i = 0; i < m_allWrappers.Length; i++)
                GetFPSandLagOnSlave(m_allWrappers[i], out framerates[i], out lags[i]);
        }
        catch (ApplicationException ex)
        {
            tw.Information(EncryptedResourceLoader.GetString(382286310), ex.Message);
            if (isForced)
                throw;
            ViewModelHelper.SafeShowError(EncryptedResourceLoader.GetString(382286119), ex.Message);
            return false;
        }

        // Only the slowest source matters, because every stream has to keep up with the chosen
        // rate.
        if (!CheckFPS(framerates.Min(), isForced, isSecondary))
            return false;

        // lags is empty without slaves, so the lag check runs only in a distributed session.
        if (lags.Length != 0 && !CheckLag(lags.Max(), isForced, isSecondary))
            return false;

        return true;
    }

    bool CheckFile(bool isForced)
    {
        // The path is derived from the main source's resolved file name. A forced run overwrites
        // an existing file without asking.
        var outPath = FileNameHelper.GetVideoPath(m_mainSource.GetResolvedFileName());
        if (File.Exists(outPath))
        {
            if (!(isForced || ViewModelHelper.SafeAskConfirmation(EncryptedResourceLoader.GetString(382286119), LocalizedStrings3.LocalizedText028(), true)))
            {
                tw.Information(EncryptedResourceLoader.GetString(382286136));
                return false;
            }
        }
        lock (m_stateLock)
            m_recordingFile = outPath;
        return true;
    }

    /// <summary>
    /// Throws an ApplicationException with the slave's host name on the first failing precondition,
    /// so the caller can show which machine is at fault.
    /// </summary>
    static void GetFPSandLagOnSlave(SlaveConnection wrp, out double framerate, out TimeSpan lag)
    {
        if (wrp.Status != SlaveStatus.Ready && wrp.Status != SlaveStatus.LiveMode)
            throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382286197), wrp.GetSlaveInfo().HostName));
        if (wrp.FramesPerSecond == 0f)
            throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382285991), wrp.GetSlaveInfo().HostName));
        if (!wrp.GetBackgroundStatus().IsEvaluated)
            throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382286051), wrp.GetSlaveInfo().HostName));

        framerate = wrp.FramesPerSecond;
        lag = wrp.GetRoundTripTime();
    }

    /// <summary>
    /// Compares the video mode's whole-number rate with the slowest measured rate and allows a gap
    /// of at most one frame per second. For example, mode 30 and slowest 29.2 gives 0.8 and passes,
    /// while mode 30 and slowest 28.5 gives 1.5 and fails. A secondary check only logs and keeps
    /// the mode rate. A distributed session cannot continue. A local session may accept the lower
    /// rate, which then becomes the recording rate. A forced local run skips the question and
    /// throws.
    /// </summary>
    bool CheckFPS(double minFP, bool isForced, bool isSecondary)
    {
        string rsrc = m_keepSaving ? EncryptedResourceLoader.GetString(382285859) : EncryptedResourceLoader.GetString(382285843);
        int framerate = m_mainSource.GetSourceBundle().VideoMode.FramesPerSecond;
        // Stored before the comparison so that a passing check leaves the mode's rate as the
        // recording rate.
        lock (m_stateLock)
            m_recordingFileFPS = framerate;
        if (framerate - minFP > 1)
        {
            if (isSecondary)
            {
                tw.Information(string.Format(EncryptedResourceLoader.GetString(382285899), rsrc, minFP));
                return true;
            }
            if (HasSlaves())
            {
                tw.Information(EncryptedResourceLoader.GetString(382285947));
                if (isForced)
                    throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382286754), minFP));
                ViewModelHelper.SafeShowError(EncryptedResourceLoader.GetString(382286119), LocalizedStrings3.LocalizedText047());
                return false;
            }
            // Because of short-circuiting, a forced run never shows the question and always ends
            // in the else branch.
            if (!isForced
                && ViewModelHelper.SafeAskConfirmation(EncryptedResourceLoader.GetString(382286119), string.Format(LocalizedStrings3.LocalizedText048(), rsrc), true))
            {
                lock (m_stateLock)
                    m_recordingFileFPS = minFP;
            }
            else
            {
                rsrc = m_keepSaving ? EncryptedResourceLoader.GetString(382286605) : EncryptedResourceLoader.GetString(382286845);
                tw.Information(rsrc + EncryptedResourceLoader.GetString(382286613));
                if (isForced)
                    throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382286670), minFP));
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The allowed lag is one frame period: at 25 fps that is 40 ms, and a slowest round-trip of 55
    /// ms fails. Outcomes follow CheckFPS. Secondary checks log and pass, distributed sessions show
    /// an error or throw, and otherwise the user may accept.
    /// </summary>
    bool CheckLag(TimeSpan lagged, bool isForced, bool isSecondary)
    {
        int framesPerSecond = m_mainSource.GetSourceBundle().VideoMode.FramesPerSecond;
        if (lagged > TimeSpan.FromSeconds(1.0 / framesPerSecond))
        {
            string warnings = string.Format(EncryptedResourceLoader.GetString(382286693), lagged.TotalMilliseconds);
            if (isSecondary)
            {
                tw.Information(warnings);
                return true;
            }
            if (HasSlaves())
            {
                if (isForced)
                    throw new ApplicationException(warnings);
                ViewModelHelper.SafeShowError(EncryptedResourceLoader.GetString(382286119), warnings);
                return false;
            }
            if (isForced || !ViewModelHelper.SafeAskConfirmation(EncryptedResourceLoader.GetString(382286119), warnings + EncryptedResourceLoader.GetString(382286577), true))
            {
                tw.Information(EncryptedResourceLoader.GetString(382286361));
                if (isForced)
                    throw new ApplicationException(warnings);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Uses a threshold of 512 * 1024 * 1000 = 524,288,000 bytes. A negative freeSpace skips the
    /// check entirely. A forced run with too little space throws, and otherwise the user may choose
    /// to continue.
    /// </summary>
    bool CheckSpace(long freeSpace, bool isForced)
    {
        long minFreeSpace = 512 * 1024 * 1000; // 500 mb

        if (freeSpace >= 0 && freeSpace < minFreeSpace)
        {
            if (isForced)
                throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382286429), Formatter.RoundByteLength(freeSpace, false)));
            if (!ViewModelHelper.SafeAskConfirmation(EncryptedResourceLoader.GetString(382286119), string.Format(LocalizedStrings3.LocalizedText046(), Formatter.RoundByteLength(freeSpace, true)), true))
            {
                tw.Information(EncryptedResourceLoader.GetString(382286460));
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Broadcasts to the given stream at the frame rate settled by validation.
    /// </summary>
    public void SaveTo(Stream sm, bool videoOnly, IStreamEndpoint endpoint)
    {
        double framerate;
        lock (m_stateLock)
            framerate = m_recordingFileFPS;
        this.m_mainSource.OpenBroadcastStream(sm, framerate, videoOnly, endpoint);
    }

    /// <summary>
    /// Writes next to the validated output file, under the given name. It needs CheckFile to have
    /// set m_recordingFile first.
    /// </summary>
    public void SaveToFile(string audioName, CaptureOptions options, string metadata)
    {
        double framerate;
        string file;
        lock (m_stateLock)
        {
            framerate = m_recordingFileFPS;
            file = Path.Combine(Path.GetDirectoryName(m_recordingFile), audioName);
        }
        this.m_mainSource.StartRecording(file, framerate, options, metadata);
    }

    /// <summary>
    /// Starts the main source and prepares every slave in parallel, then waits for all of them.
    /// With slaves, the main file gets a prefixed path and runs as the distributed reference. A
    /// shared metadata id is created and passed to the master and to each slave. Without slaves,
    /// the main source records straight to the validated path with no metadata.
    /// </summary>
    public void DownloadAll()
    {
        string targetFile;
        double fpsOnAccountVariableLag;
        lock (m_stateLock)
        {
            fpsOnAccountVariableLag = m_recordingFileFPS;
            targetFile = m_recordingFile;
        }
        string outputPath = HasSlaves() ? FileNameHelper.GetPrefixedPath(targetFile) : targetFile;
        var tasks = new List<Task>();
        string options = HasSlaves() ? CaptureMetadata.CreateId(false) : null;
        tasks.Add(Task.Run(() => m_mainSource.StartRecording(outputPath, fpsOnAccountVariableLag, HasSlaves() ? CaptureOptions.DistributedMasterReference : CaptureOptions.LocalFullMaster, options)));

        var item_base_name = Path.GetFileName(targetFile);
        // Slave i gets the base name postfixed with i, and its expected path is in the main
        // output's directory. With two slaves, indices 0 and 1 are used.
        for (int i = 0; i < m_allWrappers.Length; i++)
        {
            // item and postfixName are declared inside the loop, so each task's lambda captures
            // its own slave and name rather than the final loop values.
            var item = m_allWrappers[i];
            var postfixName = FileNameHelper.GetPostfixedFileName(item_base_name, i);
            lock (m_stateLock)
                m_slaveFiles[item] = Path.Combine(Path.GetDirectoryName(outputPath), postfixName);
            tasks.Add(Task.Run(() => PrepareSlave(item, postfixName, options)));
        }

        WaitTasksAndJudge(tasks, EncryptedResourceLoader.GetString(382272929));
    }

    /// <summary>
    /// Succeeds only if the prepare call succeeds, the wait returns true, and the slave then
    /// reports RecordingPrepared. Any other outcome throws with the host name, which faults the
    /// task in DownloadAll.
    /// </summary>
    void PrepareSlave(SlaveConnection wrp, string postFixName, string options)
    {
        if (wrp.PrepareForRecording(VideoMode, postFixName, m_recordingFileFPS, options)
            && wrp.WaitForStatus(SlaveStatus.RecordingPreparing, null, null)
            && wrp.Status == SlaveStatus.RecordingPrepared)
            return;
        throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382272989), wrp.GetSlaveInfo().HostName));
    }

    public bool IsFinished()
    {
        lock (m_stateLock)
            return m_scheduledSavingFinished;
    }

    /// <summary>
    /// The timed variant attaches only the broadcasting-failed handler and applies the markers
    /// while all slave scopes are held. The chronometer passed on is shifted by the negated value
    /// read at entry.
    /// </summary>
    public void RunTimedRecording(Triangle[] markers, float tolerance)
    {
        TimeSpan offset = m_chronometer.Value;
        using (CreateSlaveScope())
        {
            m_mainSource.AddBroadcastingFailed(OnBroadcastingFailed);
            m_mainSource.ApplyBackgroundMarkers(Chronometers.Shift(m_chronometer, -offset), markers, tolerance);
        }
        lock (m_stateLock)
            m_scheduledSavingFinished = true;
    }

    /// <summary>
    /// The offset is read once and given both to every slave and to the shifted chronometer of the
    /// main source, so all sources share one start reference. In keepSaving mode, slaves are not
    /// started. The slave scopes stay held until every start task has finished or failed.
    /// </summary>
    public void RunRecording()
    {
        TimeSpan offset = m_chronometer.Value;
        var tasks = new List<Task>();
        using (CreateSlaveScope())
        {
            if (!m_keepSaving)
                tasks.AddRange(m_allWrappers.Select(wrp => Task.Run(() => StartSlave(wrp, offset))));
            tasks.Add(Task.Run(() =>
            {
                // Handlers are attached before the start call so that a stop or failure raised
                // during the start is not missed.
                m_mainSource.AddRecordingStopped(OnRecordingStopped);
                m_mainSource.AddRecordingFailed(OnRecordingFailed);
                m_mainSource.StartRecordingAt(Chronometers.Shift(m_chronometer, -offset));
            }));
            WaitTasksAndJudge(tasks, EncryptedResourceLoader.GetString(382284459));
        }
        lock (m_stateLock)
            m_scheduledSavingFinished = true;
    }

    /// <summary>
    /// Holds an operation scope on every slave at once; disposing it releases all of them together.
    /// </summary>
    IDisposable CreateSlaveScope()
    {
        return new SlaveScope(m_allWrappers);
    }

    /// <summary>
    /// The status handler is attached before starting, so drops that happen while the start is in
    /// progress are reported too. Success needs the start call to succeed, the wait to return true
    /// and the final status to be Recording; otherwise the method throws with the host name.
    /// </summary>
    void StartSlave(SlaveConnection wrp, TimeSpan offset)
    {
        wrp.AddStatusChanged(OnSlaveStatusChanged);
        if (wrp.StartRecording(offset)
            && wrp.WaitForStatus(SlaveStatus.RecordingPrepared, null, null)
            && wrp.Status == SlaveStatus.Recording)
            return;
        throw new ApplicationException(string.Format(EncryptedResourceLoader.GetString(382272780), wrp.GetSlaveInfo().HostName));
    }

    /// <summary>
    /// Stops the main source and, unless keepSaving, collects each slave in parallel. Only the
    /// slave tasks produce results; the main stop task is a plain Task, so OfType drops it. In
    /// keepSaving mode, m_slaveResults becomes an empty array.
    /// </summary>
    public void CollectResults()
    {
        var tasks = new List<Task>();
        tasks.Add(Task.Run(() => m_mainSource.StopRecording()));
        if (!m_keepSaving)
            tasks.AddRange(m_allWrappers.Select(wrp => Task.Run(() => CollectResult(wrp))));
        WaitTasksAndJudge(tasks, EncryptedResourceLoader.GetString(382287681));
        lock (m_stateLock)
            m_slaveResults = tasks.OfType<Task<SlaveRecordingResult2>>().Select(t => t.Result).ToArray();
    }

    /// <summary>
    /// Stops one slave and turns every outcome into a result instead of an exception, so one failed
    /// slave does not fault the others' collection. Expected failures become ApplicationException
    /// results. Unexpected ones are logged and wrapped with the localized message. The path lookup
    /// happens outside the try, so it needs DownloadAll to have registered this slave.
    /// </summary>
    SlaveRecordingResult2 CollectResult(SlaveConnection wrp)
    {
        string targetPath;
        lock (m_stateLock)
            targetPath = m_slaveFiles[wrp];

        SlaveRecordingResult2 result;
        try
        {
            // The status handler is detached before stopping, so the planned leaving of the
            // Recording status does not raise a recording error.
            wrp.RemoveStatusChanged(OnSlaveStatusChanged);
            if (wrp.Status == SlaveStatus.Recording && wrp.StopRecording())
                wrp.WaitForStatus(SlaveStatus.RecordingStopping, null, null);

            string sourceFile;
            VideoRecordStatistics statistics;
            Exception error;
            if (wrp.Status == SlaveStatus.RecordingStopped && wrp.ConcludeRecording(out sourceFile, out statistics, out error))
                result = new SlaveRecordingResult2(wrp, targetPath, sourceFile, statistics, error);
            else
                throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText034(), wrp.GetSlaveInfo().HostName));
        }
        catch (ApplicationException ex)
        {
            result = new SlaveRecordingResult2(wrp, targetPath, null, null, ex);
        }
        catch (Exception ex)
        {
            tw.Warning(ex, EncryptedResourceLoader.GetString(382272829), wrp.GetSlaveInfo().HostName);
            var appEx = new ApplicationException(string.Format(LocalizedStrings3.LocalizedText034(), wrp.GetSlaveInfo().HostName), ex);
            result = new SlaveRecordingResult2(wrp, targetPath, null, null, appEx);
        }
        return result;
    }

    /// <summary>
    /// Keeps the latest stop or failure arguments for GetLastRecordingArgs; before any event it
    /// stays null.
    /// </summary>
    void OnRecordingStopped(object sender, RecordingEventArgs e)
    {
        lock (m_stateLock)
            laststate = e;
    }

    /// <summary>
    /// Stops only the main source's broadcast; slaves are not touched here.
    /// </summary>
    public void StopRecording()
    {
        m_mainSource.StopBroadcasting();
    }

    public RecordingEventArgs GetLastRecordingArgs()
    {
        lock (m_stateLock)
            return laststate;
    }

    /// <summary>
    /// Returns null until CollectResults has run.
    /// </summary>
    public IReadOnlyCollection<SlaveRecordingResult2> GetResults()
    {
        lock (m_stateLock)
            return m_slaveResults;
    }

    /// <summary>
    /// Lock-free subscribe. It combines the handler with the snapshot it read and installs the
    /// result only if the field still holds that snapshot. If another thread changed the field
    /// meanwhile, CompareExchange returns the newer value and the loop retries on it.
    /// </summary>
    public void AddRecordingErrorHandler(EventHandler<RecordingErrorEventArgs> token)
    {
        EventHandler<RecordingErrorEventArgs> lcl_del = EH_OnError;
        EventHandler<RecordingErrorEventArgs> prev_del;
        do
        {
            prev_del = lcl_del;
            var cmb_del = (EventHandler<RecordingErrorEventArgs>)Delegate.Combine(prev_del, token);
            lcl_del = System.Threading.Interlocked.CompareExchange(ref EH_OnError, cmb_del, prev_del);
        } while (!ReferenceEquals(lcl_del, prev_del));
    }

    /// <summary>
    /// Same compare-and-swap retry as adding, but removes the handler; removing one that is not
    /// subscribed leaves the list unchanged.
    /// </summary>
    public void RemoveRecordingErrorHandler(EventHandler<RecordingErrorEventArgs> token)
    {
        EventHandler<RecordingErrorEventArgs> lcl_del = EH_OnError;
        EventHandler<RecordingErrorEventArgs> prev_del;
        do
        {
            prev_del = lcl_del;
            var rmv_del = (EventHandler<RecordingErrorEventArgs>)Delegate.Remove(prev_del, token);
            lcl_del = System.Threading.Interlocked.CompareExchange(ref EH_OnError, rmv_del, prev_del);
        } while (!ReferenceEquals(lcl_del, prev_del));
    }

    /// <summary>
    /// Same lock-free pattern as the error handlers, applied to the broadcast-error field.
    /// </summary>
    public void AddBroadcastErrorHandler(EventHandler<RecordingErrorEventArgs> handler)
    {
        EventHandler<RecordingErrorEventArgs> lcl_del = EH_OnBroadcastError;
        EventHandler<RecordingErrorEventArgs> prev_del;
        do
        {
            prev_del = lcl_del;
            var cmb_del = (EventHandler<RecordingErrorEventArgs>)Delegate.Combine(prev_del, handler);
            lcl_del = System.Threading.Interlocked.CompareExchange(ref EH_OnBroadcastError, cmb_del, prev_del);
        } while (!ReferenceEquals(lcl_del, prev_del));
    }

    /// <summary>
    /// Compare-and-swap removal from the broadcast-error field, retried until no other thread has
    /// changed it in between.
    /// </summary>
    public void RemoveBroadcastErrorHandler(EventHandler<RecordingErrorEventArgs> handler)
    {
        EventHandler<RecordingErrorEventArgs> lcl_del = EH_OnBroadcastError;
        EventHandler<RecordingErrorEventArgs> prev_del;
        do
        {
            prev_del = lcl_del;
            var rmv_del = (EventHandler<RecordingErrorEventArgs>)Delegate.Remove(prev_del, handler);
            lcl_del = System.Threading.Interlocked.CompareExchange(ref EH_OnBroadcastError, rmv_del, prev_del);
        } while (!ReferenceEquals(lcl_del, prev_del));
    }

    /// <summary>
    /// Stores the failure like a stop, then passes only the exception's message on to the error
    /// handlers.
    /// </summary>
    void OnRecordingFailed(object sender, RecordingEventArgs e)
    {
        lock (m_stateLock)
            laststate = e;
        var err = e.GetException();
        DelegateHelper.RaiseEvent(this, EH_OnError, new RecordingErrorEventArgs(err.Message));
    }

    /// <summary>
    /// Broadcast failures are not stored in laststate; only their message is forwarded to the
    /// broadcast-error handlers.
    /// </summary>
    void OnBroadcastingFailed(object sender, BroadcastingEventArgs e)
    {
        var err = e.GetException();
        DelegateHelper.RaiseEvent(this, EH_OnBroadcastError, new RecordingErrorEventArgs(err.Message));
    }

    /// <summary>
    /// Reports every status change of a recording slave except one into Recording. A disconnect
    /// gets its own message, and any other status gets a general one. Both go to the error
    /// handlers, not the broadcast-error handlers.
    /// </summary>
    void OnSlaveStatusChanged(object sender, EventArgs e)
    {
        var wrp = (SlaveConnection)sender;
        if (wrp.Status == SlaveStatus.NotConnected)
        {
            var errWarn = string.Format(EncryptedResourceLoader.GetString(382272879), wrp.GetSlaveInfo().HostName);
            DelegateHelper.RaiseEvent(this, EH_OnError, new RecordingErrorEventArgs(errWarn));
            return;
        }
        if (wrp.Status != SlaveStatus.Recording)
        {
            var errWarn = string.Format(EncryptedResourceLoader.GetString(382272661), wrp.GetSlaveInfo().HostName);
            DelegateHelper.RaiseEvent(this, EH_OnError, new RecordingErrorEventArgs(errWarn));
        }
    }

    /// <summary>
    /// Task.WaitAll returns only once every task has ended, and throws AggregateException if any
    /// failed. The aggregate is logged and handed to
    /// ApplicationHelpers.ThrowInnerApplicationException. If that returns, the original aggregate
    /// is rethrown with its stack intact.
    /// </summary>
    void WaitTasksAndJudge(IEnumerable<Task> tasks, string failMessage)
    {
        try
        {
            var aTasks = tasks.ToArray();
            Task.WaitAll(aTasks);
        }
        catch (AggregateException ex)
        {
            tw.Warning(ex, failMessage);
            ApplicationHelpers.ThrowInnerApplicationException(ex);
            throw;
        }
    }

    /// <summary>
    /// Enters an operation scope on each slave in array order when constructed, and disposes all of
    /// them in the same order.
    /// </summary>
    sealed class SlaveScope : IDisposable
    {
        readonly IDisposable[] m_scopes;

        public SlaveScope(SlaveConnection[] slaves)
        {
            m_scopes = slaves.Select(wrp => wrp.EnterOperationScope()).ToArray();
        }

        public void Dispose()
        {
            Array.ForEach(m_scopes, scope => scope.Dispose());
        }
    }

    /// <summary>
    /// Carries only a message string to error subscribers.
    /// </summary>
    public sealed class RecordingErrorEventArgs : EventArgs
    {
        readonly string m_errorMessage;

        public RecordingErrorEventArgs(string errorMessage)
        {
            m_errorMessage = errorMessage;
        }

        public string ErrorMessage => m_errorMessage;
    }

    /// <summary>
    /// Holds the outcome for one slave. After a successful conclusion it carries the source file
    /// name, the statistics and any error the slave reported. After a failure, the source file and
    /// statistics are null and the error is set. The target path is always the one DownloadAll
    /// assigned.
    /// </summary>
    public sealed class SlaveRecordingResult2
    {
        readonly SlaveConnection m_slave;
        readonly string m_sourceFileName;
        readonly string m_targetPath;
        readonly VideoRecordStatistics m_statistics;
        readonly Exception m_error;

        public SlaveRecordingResult2(SlaveConnection slave, string targetPath, string sourceFileName, VideoRecordStatistics statistics, Exception error)
        {
            m_slave = slave;
            m_sourceFileName = sourceFileName;
            m_targetPath = targetPath;
            m_statistics = statistics;
            m_error = error;
        }

        public SlaveConnection GetSlave()
        {
            return m_slave;
        }

        public string GetSourceFileName()
        {
            return m_sourceFileName;
        }

        public string GetTargetPath()
        {
            return m_targetPath;
        }

        public VideoRecordStatistics Statistics => m_statistics;

        public Exception GetError()
        {
            return m_error;
        }
    }
}
