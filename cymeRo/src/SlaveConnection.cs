/*
 * Manages the master side of a WCF connection to one slave service. It opens a TCP channel and
 * registers with Connect, then keeps a cached PingData snapshot (status, frame rate, background
 * status) current in two ways: a timer pings in the background, and operations request updates
 * directly. Each command method goes through TryConcludeTransaction. That method checks the cached
 * status, calls the service, and on an exception recreates the channel and retries once, then
 * refreshes the snapshot. m_SyncRoot guards the channel, connection id and timer;
 * m_InterlockingData guards the ping data, counters and the flag OperationScope uses to keep timer
 * pings out. Changes a ping detects are raised as events after both locks are released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net;
using System.ServiceModel.Description;
using System.Threading;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;
using cymeRo.Communication.Distributed;
using cymeRo.Communication.Distributed.MainOperations;
using cytaRia;

internal sealed class SlaveConnection : IDisposable
{
    /// <summary>
    /// Its prefix holds the slave's address and host name, fixed at construction.
    /// </summary>
    readonly TraceWriter m_TraceWriter;
    /// <summary>
    /// Guards m_Service, m_ConnectionId and m_PingTimer. When both locks are needed, this one is
    /// taken before m_InterlockingData.
    /// </summary>
    readonly object m_SyncRoot = new object();
    readonly SlaveInfo m_SlaveInfo;
    readonly IChronometer m_SlaveChrono;
    /// <summary>
    /// Null until TryCreateChannel succeeds, and null again after TearDownChannel. FullUpdate skips
    /// pinging while it is null.
    /// </summary>
    ISlaveService m_Service;
    /// <summary>
    /// Guid.Empty means not registered with the slave. FullUpdate and Dispose check this before
    /// talking to the service.
    /// </summary>
    Guid m_ConnectionId = Guid.Empty;
    Timer m_PingTimer;
    /// <summary>
    /// True while an OperationScope is open. PingCallback then skips its ping, and background
    /// FullUpdate calls bail out at every checkpoint.
    /// </summary>
    bool m_ForegroundUpdateIsDisabled;
    /// <summary>
    /// Counts consecutive failed, rejected or mismatched pings. A matching reply resets it to zero.
    /// Once it exceeds NetworkTimings.MaxRetries, SlaveStatusChanged falls back to NotConnected.
    /// </summary>
    int m_RequestAttemptsSinceStatusObtained;
    /// <summary>
    /// Re-entrancy counter for FullUpdate: only the call that raises it from 0 to 1 actually pings.
    /// </summary>
    volatile int m_InBackgroundCall;
    readonly object m_InterlockingData = new object();
    /// <summary>
    /// Sequence number sent with each ping. A reply only counts when it echoes the current value.
    /// </summary>
    long m_RequestCount;
    /// <summary>
    /// Rounded millisecond clock offset to send with the next ping. It is null when the last
    /// accepted ping found no offset worth correcting.
    /// </summary>
    int? m_TimeDifferenceInTicks;
    /// <summary>
    /// Slave-chrono time of the last accepted ping reply. PingCallback uses it to skip a timer tick
    /// that comes too soon after it.
    /// </summary>
    TimeSpan m_LastPingChrono;
    /// <summary>
    /// Smallest response time seen so far. Only a ping faster than this updates m_PingAvg and the
    /// clock offset, and PingCallback slowly raises it so a later ping can qualify again.
    /// </summary>
    TimeSpan m_MinPingPeriod = NetworkTimings.ReconnectDelay;
    /// <summary>
    /// Returned by GetRoundTripTime. It holds the response time of the last ping that beat
    /// m_MinPingPeriod.
    /// </summary>
    TimeSpan m_PingAvg = NetworkTimings.ReconnectDelay;
    PingData m_PingData = sc_UnknownPingData;
    TimeSpan m_Timeout = NetworkTimings.HeartbeatTimeout;
    EventHandler StatusChanged;
    EventHandler FpsChanged;
    EventHandler EvaluatedBackgroundStatusChanged;

    public SlaveConnection(SlaveInfo slaveInfo, IChronometer slaveChrono)
    {
        // The TraceWriter name is built once here, so later changes to slaveInfo do not affect it.
        m_TraceWriter = new TraceWriter(string.Format("Slave {0}/{1} connection", slaveInfo.IPAddress, slaveInfo.HostName));

        m_SlaveInfo = slaveInfo;
        m_SlaveChrono = slaveChrono;

        m_LastPingChrono = m_SlaveChrono.Value;
    }

    /// <summary>
    /// Shared placeholder snapshot used before any ping succeeds and after too many failed pings.
    /// Its NotConnected status is what SlaveStatusChanged compares against.
    /// </summary>
    static readonly PingData sc_UnknownPingData = new PingData
    {
        TimeStamp = TimeSpan.Zero,
        SlaveStatus = SlaveStatus.NotConnected
    };

    public string DescribeSlave()
    {
        // A null IP address is concatenated as empty, giving "hostname-".
        return m_SlaveInfo.HostName + "-" + (m_SlaveInfo.IPAddress == null ? null : m_SlaveInfo.IPAddress.ToString());
    }

    /// <summary>
    /// Returns false without starting the timer if a channel already exists or Connect fails;
    /// otherwise returns true after one immediate status update.
    /// </summary>
    public bool Start()
    {
        m_TraceWriter.Information("Starting connection for a slave");

        lock (m_SyncRoot)
        {
            if (!TryCreateChannel())
                return false;

            lock (m_InterlockingData)
            {
                // Resetting the minimum to MaxValue makes the first successful ping always count
                // as the fastest. That ping therefore sets m_PingAvg and computes a fresh clock
                // offset.
                m_LastPingChrono = m_SlaveChrono.Value;
                m_TimeDifferenceInTicks = null;
                m_MinPingPeriod = TimeSpan.MaxValue;
            }

            // The first tick comes one RetryInterval after start, then ticks repeat at that
            // period. Each tick runs PingCallback on a thread-pool thread.
            m_PingTimer = new Timer(PingCallback, null, NetworkTimings.RetryInterval, NetworkTimings.RetryInterval);
        }

        // Runs outside m_SyncRoot, as a foreground update, so the cached status is filled in
        // before Start returns.
        FullUpdate(false);

        m_TraceWriter.Information("Connection for a slave successfully started");
        return true;
    }

    bool TryCreateChannel()
    {
        // An existing channel is treated as a failure, so calling Start twice does not replace a
        // live channel.
        if (m_Service != null)
            return false;

        try
        {
            Binding binding = NetworkTimings.CreateTcpBinding();

            string address = NetworkTimings.FormatEndPoint(m_SlaveInfo.ServiceEndPoint);
            var tcpChannelFactory = new ChannelFactory<ISlaveService>(binding);
            // The per-call timeout is ReconnectDelay, which bounds how long each service call
            // below can block.
            m_Service = tcpChannelFactory.CreateChannel(new EndpointAddress(address));
            ((IClientChannel)m_Service).OperationTimeout = NetworkTimings.ReconnectDelay;
        }
        catch (Exception exc)
        {
            m_TraceWriter.Error(exc);
            return false;
        }

        try
        {
            // Registers this master with its host name, the slave's advertising id and the current
            // chrono value. On success the slave returns the id that every later call must carry.
            if (!m_Service.Connect(PortFinder.LocalHostName, m_SlaveInfo.AdvertisingId, m_SlaveChrono.Value, out m_ConnectionId))
            {
                m_TraceWriter.Warning("First connection attempt had result \"false\", trying to reconnect");
                // Both a refusal and an exception discard the half-open channel, so m_Service is
                // null whenever this method returns false after creating it.
                TearDownChannel();
                return false;
            }
        }
        catch (Exception exc)
        {
            m_TraceWriter.Error(exc);
            TearDownChannel();
            return false;
        }

        return true;
    }

    void TearDownChannel()
    {
        if (m_Service != null)
        {
            // Close shuts the channel down gracefully; if that throws, Abort forces it down.
            // Either way the reference is dropped afterwards.
            try
            {
                ((ICommunicationObject)m_Service).Close();
            }
            catch (Exception exc)
            {
                ((ICommunicationObject)m_Service).Abort();
                m_TraceWriter.Warning(exc);
            }

            m_Service = null;
        }
    }

    bool ReCreateChannel()
    {
        m_TraceWriter.Information("Recreating existing channel");
        TearDownChannel();
        // Callers hold m_SyncRoot here, so other commands on this connection block for the whole
        // delay.
        Thread.Sleep(NetworkTimings.ReconnectDelay);
        return TryCreateChannel();
    }

    public void Dispose()
    {
        m_TraceWriter.Information("Disposing for a slave");

        // The scope stops timer pings while the connection is torn down. Nothing is restored,
        // because the timer is disposed inside.
        using (EnterOperationScope())
        {
            lock (m_SyncRoot)
            {
                if (m_PingTimer != null)
                {
                    m_PingTimer.Dispose();
                    m_PingTimer = null;
                }

                if (m_ConnectionId != Guid.Empty)
                {
                    if (m_Service != null)
                    {
                        try
                        {
                            // A failure here is only logged; the local state is cleared
                            // regardless.
                            if (m_Service.Disconnect(m_ConnectionId))
                                m_TraceWriter.Warning("Slave was unable to disconnect itself on master request, might be already disconnected; ConnectionId: {0}", m_ConnectionId);
                        }
                        catch (Exception exc)
                        {
                            m_TraceWriter.Warning(exc);
                        }
                    }

                    m_ConnectionId = Guid.Empty;
                }

                TearDownChannel();
            }
        }

        m_TraceWriter.Information("Disposed for a slave");
    }

    public SlaveInfo GetSlaveInfo()
    {
        return m_SlaveInfo;
    }

    public SlaveStatus Status
    {
        get
        {
            // m_PingData is swapped as a whole by FullUpdate on other threads, so it is read under
            // the same lock.
            lock (m_InterlockingData)
                return m_PingData.SlaveStatus;
        }
    }

    public void AddStatusChanged(EventHandler handler)
    {
        AddHandler(ref StatusChanged, handler);
    }

    public void RemoveStatusChanged(EventHandler handler)
    {
        RemoveHandler(ref StatusChanged, handler);
    }

    public float FramesPerSecond
    {
        get
        {
            lock (m_InterlockingData)
                return m_PingData.FramesPerSecond;
        }
    }

    public void AddFramesPerSecondChanged(EventHandler handler)
    {
        AddHandler(ref FpsChanged, handler);
    }

    public void RemoveFramesPerSecondChanged(EventHandler handler)
    {
        RemoveHandler(ref FpsChanged, handler);
    }

    public BackgroundStatus GetBackgroundStatus()
    {
        lock (m_InterlockingData)
            return m_PingData.BackgroundStatus;
    }

    public void AddBackgroundStatusChanged(EventHandler handler)
    {
        AddHandler(ref EvaluatedBackgroundStatusChanged, handler);
    }

    public void RemoveBackgroundStatusChanged(EventHandler handler)
    {
        RemoveHandler(ref EvaluatedBackgroundStatusChanged, handler);
    }

    /// <summary>
    /// Lock-free add. If another thread changed the field between the read and CompareExchange, the
    /// exchange returns that newer value and the loop combines again. For example, two concurrent
    /// adds both read A; one stores A+X, and the other sees A+X come back instead of A, then
    /// retries and stores A+X+Y.
    /// </summary>
    static void AddHandler(ref EventHandler field, EventHandler handler)
    {
        EventHandler current = field;
        EventHandler previous;
        do
        {
            previous = current;
            EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref field, combined, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Same compare-and-swap loop as AddHandler, using Delegate.Remove. Removing a handler that is
    /// not present leaves the field unchanged.
    /// </summary>
    static void RemoveHandler(ref EventHandler field, EventHandler handler)
    {
        EventHandler current = field;
        EventHandler previous;
        do
        {
            previous = current;
            EventHandler reduced = (EventHandler)Delegate.Remove(previous, handler);
            current = Interlocked.CompareExchange(ref field, reduced, previous);
        }
        while (current != previous);
    }

    public TimeSpan GetRoundTripTime()
    {
        lock (m_InterlockingData)
            return m_PingAvg;
    }

    public bool EnterLiveMode(Guid guid, int frameBufferCount)
    {
        m_TraceWriter.Information(string.Format("Trying to enter live mode, guid {0}, frame buffer count {1}", guid, frameBufferCount));
        // Allowed only while the cached status is Ready; otherwise TryConcludeTransaction throws
        // before calling the slave.
        return TryConcludeTransaction(() => m_Service.EnterLiveMode(m_ConnectionId, guid, frameBufferCount),
                                      string.Format("Slave refused to enter live mode, guid {0}, frame buffer count {1}", guid, frameBufferCount),
                                      SlaveStatus.Ready,
                                      true);
    }

    public bool ExitLiveMode()
    {
        m_TraceWriter.Information("Trying to exit live mode");
        // The null status array means no precondition: exit is attempted in any state.
        return TryConcludeTransaction(() => m_Service.ExitLiveMode(m_ConnectionId),
                                      "Slave refused to exit live mode",
                                      (SlaveStatus[])null,
                                      true);
    }

    public bool PrepareForRecording(VideoMode videoMode, string title, double quality, string outputPath)
    {
        m_TraceWriter.Information("Trying to prepare slave for recording, video mode: {0}, title: {1}, quality: {2}, output path: {3}", videoMode, title, quality, outputPath);
        string errorMessage = string.Format("Slave {0} refused to prepare for recording, video mode: {1}, title: {2}, quality: {3}, output path: {4}", m_ConnectionId, videoMode, title, quality, outputPath);
        return TryConcludeTransaction(() => m_Service.PrepareForRecording(m_ConnectionId, videoMode, title, quality, outputPath),
                                      errorMessage,
                                      SlaveStatus.Ready,
                                      true);
    }

    public bool StartRecording(TimeSpan stabilizationTime)
    {
        m_TraceWriter.Information("Trying to start recording for timeSpan delay {0}", stabilizationTime);
        return TryConcludeTransaction(() => m_Service.StartRecording(m_ConnectionId, stabilizationTime),
                                      string.Format("Slave {0} refused to start recording for {1}", m_ConnectionId, stabilizationTime),
                                      SlaveStatus.RecordingPrepared,
                                      true);
    }

    public bool StopRecording()
    {
        m_TraceWriter.Information("Trying to stop recording");
        return TryConcludeTransaction(() => m_Service.StopRecording(m_ConnectionId),
                                      string.Format("Slave {0} refused to stop recording", m_ConnectionId),
                                      SlaveStatus.Recording,
                                      true);
    }

    public bool ConcludeRecording(out string videoFullPathName, out VideoRecordStatistics statistics, out Exception error)
    {
        m_TraceWriter.Information("Trying to conclude recording");

        SlaveRecordingResult ret = null;
        // ret is filled through the lambda's out argument. It is read only when the transaction
        // succeeded.
        if (TryConcludeTransaction(() => m_Service.ConcludeRecording(m_ConnectionId, out ret),
                                   string.Format("Slave {0} refused to clarify recording result", m_ConnectionId),
                                   SlaveStatus.RecordingStopped,
                                   true))
        {
            videoFullPathName = ret.VideoFullPathName;
            statistics = ret.Statistics;
            error = ret.Error;
            return true;
        }

        videoFullPathName = null;
        statistics = null;
        error = null;
        return false;
    }

    public bool EvaluateBackground(TimeSpan delay, out TimeSpan expired)
    {
        m_TraceWriter.Information("Trying to evaluate the background with delay {0}", delay);

        TimeSpan estimated = TimeSpan.Zero;
        // estimated is captured by the lambda. If the call fails or throws, expired stays
        // TimeSpan.Zero.
        bool result = TryConcludeTransaction(() => m_Service.EvaluateBackground(m_ConnectionId, delay, out estimated),
                                             string.Format("Slave {0} refused to evaluate the background with delay {1}", m_ConnectionId, delay),
                                             SlaveStatus.Ready,
                                             true);
        expired = estimated;
        return result;
    }

    public bool DiscardBackground()
    {
        m_TraceWriter.Information("Trying to discard the evaluated background");
        // Allowed while Ready or while a background evaluation is in progress.
        return TryConcludeTransaction(() => m_Service.DiscardBackground(m_ConnectionId),
                                      string.Format("Slave {0} refused to discard the background", m_ConnectionId),
                                      new SlaveStatus[] { SlaveStatus.Ready, SlaveStatus.EvaluatingBackground },
                                      true);
    }

    public TimeSpan GetTimeout()
    {
        return m_Timeout;
    }

    public void SetTimeout(TimeSpan timeout)
    {
        m_Timeout = timeout;
    }

    /// <summary>
    /// Waits until the cached status leaves the given value, not until it reaches it. The scope
    /// stops timer pings, and this loop drives foreground updates itself every pollInterval
    /// (default 50 ms). It returns false once the limit (default GetTimeout) passes with the status
    /// unchanged.
    /// </summary>
    public bool WaitForStatus(SlaveStatus status, TimeSpan? pollInterval, TimeSpan? timeout)
    {
        m_TraceWriter.Information("Waiting while the slave status is " + status.ToString());

        TimeSpan interval = pollInterval ?? TimeSpan.FromSeconds(0.05);
        TimeSpan limit = timeout ?? GetTimeout();
        IChronometer chrono = Chronometers.FromNow();

        using (EnterOperationScope())
        {
            while (Status == status)
            {
                if (chrono.Value > limit)
                {
                    m_TraceWriter.Warning("Timed out while the slave status stayed {0}", status);
                    return false;
                }

                Thread.Sleep(interval);
                FullUpdate(false);
            }
        }

        return true;
    }

    public FileTransferClient StartFileTransfer()
    {
        m_TraceWriter.Information("Trying to get evaluated background");

        IPEndPoint tcpEndPoint = null;
        string errorMessage = "Slave refused to start the file transfer service";
        // Has no status precondition and no follow-up update. Returns null when the slave refuses
        // or the call fails.
        if (TryConcludeTransaction(() => m_Service.StartFileTransferService(m_ConnectionId, out tcpEndPoint), errorMessage, (SlaveStatus?)null, false))
            return new FileTransferClient(tcpEndPoint, this.m_SlaveInfo.HostName);

        return null;
    }

    public bool DeleteVideoFile(string fileName)
    {
        m_TraceWriter.Information("Trying to delete video from the disk, file name {0}", fileName);

        string errorMessage = "Slave refused to delete video from the disk, file name " + fileName;
        // Deleting a file does not refresh the cached status afterwards.
        return TryConcludeTransaction(() => m_Service.DeleteVideoFile(m_ConnectionId, fileName), errorMessage, (SlaveStatus?)null, false);
    }

    public bool Reset()
    {
        m_TraceWriter.Information("Trying to ForceReady the system");
        return TryConcludeTransaction(() => m_Service.Reset(m_ConnectionId),
                                      "Slave refused to perform ForceReady",
                                      (SlaveStatus?)null,
                                      true);
    }

    bool TryConcludeTransaction(Func<bool> TransactionFunc, string errorMessage, SlaveStatus? requiredStatus, bool fullUpdate)
    {
        // A single required status becomes a one-element array; null means any status is accepted.
        SlaveStatus[] allowedStatuses = requiredStatus.HasValue ? new SlaveStatus[] { requiredStatus.Value } : null;
        return TryConcludeTransaction(TransactionFunc, errorMessage, allowedStatuses, fullUpdate);
    }

    bool TryConcludeTransaction(Func<bool> TransactionFunc, string errorMessage, SlaveStatus[] allowedStatuses, bool fullUpdate)
    {
        lock (m_SyncRoot)
        {
            // The check uses the cached snapshot from the last ping, not a fresh query. A stale
            // status can therefore reject or admit an operation.
            if (allowedStatuses != null
                && allowedStatuses.Length > 0
                && Array.IndexOf(allowedStatuses, Status) < 0)
            {
                throw new InvalidOperationException("The slave is not in a state that allows this operation");
            }

            // At most two attempts. The first exception triggers ReCreateChannel and one retry,
            // while a second exception or a failed re-creation returns false. A false result from
            // the service is final and not retried.
            for (int i = 0; ; ++i)
            {
                try
                {
                    // If m_Service is null, this call throws, and the resulting exception goes
                    // down the same re-create-and-retry path.
                    var txResult = TransactionFunc();
                    if (!txResult)
                    {
                        m_TraceWriter.Warning(errorMessage);
                        return false;
                    }
                    break; // Transaction succeeded.
                }
                catch (Exception exc)
                {
                    m_TraceWriter.Warning(exc);
                    if (i > 0 || !ReCreateChannel())
                        return false;
                }
            }
        }

        // Calling FullUpdate might seem a bit paranoid but it is justified to be cautious since the previous usage of ping mechanism was quite buggy.
        if (fullUpdate)
            FullUpdate(false);

        // The update runs after m_SyncRoot is released, so its events fire without this
        // connection's lock held.
        return true;
    }

    /// <summary>
    /// Each scope must be disposed. Disposing restores the previous flag value, so nested scopes
    /// unwind correctly.
    /// </summary>
    public IDisposable EnterOperationScope()
    {
        return new OperationScope(this);
    }

    /// <summary>
    /// disableForegroundUpdates is true only for timer pings. Those check
    /// m_ForegroundUpdateIsDisabled at every step and quit silently once an OperationScope opens.
    /// Foreground calls ignore the flag.
    /// </summary>
    void FullUpdate(bool disableForegroundUpdates)
    {
        bool fpsValueChanged = false;
        bool evaluatedBackgroundChanged = false;
        bool slaveStatusChanged = false;

        // A concurrent call returns immediately rather than queueing a second ping; the finally
        // block still decrements the counter.
        int backgroundCallCount = Interlocked.Increment(ref m_InBackgroundCall);
        try
        {
            if (backgroundCallCount != 1)
                return;

            ISlaveService service;
            Guid connectionId;
            // Copies of the channel and id are taken so the ping call itself runs without
            // m_SyncRoot held.
            lock (m_SyncRoot)
            {
                service = m_Service;
                connectionId = m_ConnectionId;
                if (service == null || m_ConnectionId == Guid.Empty)
                    return;
            }

            long ping_n;
            int? timeDifference;

            lock (m_InterlockingData)
            {
                if (disableForegroundUpdates && m_ForegroundUpdateIsDisabled)
                    return;

                ping_n = ++m_RequestCount;
                timeDifference = m_TimeDifferenceInTicks;
            }

            // Send time measured on the slave chrono; it anchors both the response time and the
            // clock offset.
            TimeSpan stamp = m_SlaveChrono.Value;
            PingData pingData;

            if (service.Ping(connectionId, ping_n, timeDifference, out pingData))
            {
                // A reply carrying an older sequence number belongs to an earlier ping. It is
                // counted as a failed attempt and its data is discarded.
                if (ping_n == pingData.SequentialNumber)
                {
                    TimeSpan responseTimeSpan = m_SlaveChrono.Value - stamp;

                    lock (m_InterlockingData)
                    {
                        if (disableForegroundUpdates && m_ForegroundUpdateIsDisabled)
                            return;

                        int? newTimeDifference = null;
                        if (responseTimeSpan < m_MinPingPeriod)
                        {
                            //update avg ping
                            m_MinPingPeriod = m_PingAvg = responseTimeSpan;

                            // Estimates the offset as the local send time plus half the response
                            // time, minus the slave's timestamp. Example: stamp 1000 ms, response
                            // 10 ms, slave timestamp 990 ms gives 1005 − 990 = 15. That is at
                            // least max(10, 5), so 15 is sent with the next ping; an offset of 4
                            // would be dropped.
                            double pingDifference = (stamp.TotalMilliseconds + responseTimeSpan.Milliseconds / 2d) - pingData.TimeStamp.TotalMilliseconds;
                            if (Math.Abs(pingDifference) >= Math.Max(responseTimeSpan.TotalMilliseconds, 5))
                                newTimeDifference = (int)Math.Round(pingDifference);
                        }

                        // Differences in frame rate under 0.01 are not reported as a change.
                        fpsValueChanged = Math.Abs(pingData.FramesPerSecond - m_PingData.FramesPerSecond) >= 0.01f;
                        slaveStatusChanged = pingData.SlaveStatus != m_PingData.SlaveStatus;
                        evaluatedBackgroundChanged = !Object.Equals(pingData.BackgroundStatus, m_PingData.BackgroundStatus);

                        m_PingData = pingData;
                        m_LastPingChrono = m_SlaveChrono.Value;
                        // When this ping did not beat the minimum, newTimeDifference is still
                        // null, which clears any offset pending from before.
                        m_TimeDifferenceInTicks = newTimeDifference;
                        m_RequestAttemptsSinceStatusObtained = 0;
                    }
                }
                else
                {
                    lock (m_InterlockingData)
                    {
                        if (disableForegroundUpdates && m_ForegroundUpdateIsDisabled)
                            return;

                        ++m_RequestAttemptsSinceStatusObtained;
                    }
                    m_TraceWriter.Warning(string.Format("Ping mismatch: expected {0}, received {1}.", ping_n, pingData.SequentialNumber));
                }
            }
            else
            {
                lock (m_InterlockingData)
                {
                    if (disableForegroundUpdates && m_ForegroundUpdateIsDisabled)
                        return;

                    ++m_RequestAttemptsSinceStatusObtained;
                }
                m_TraceWriter.Warning("Useless ping.");
            }
        }
        catch (Exception exc)
        {
            lock (m_InterlockingData)
            {
                if (disableForegroundUpdates && m_ForegroundUpdateIsDisabled)
                    return;

                ++m_RequestAttemptsSinceStatusObtained;
            }
            m_TraceWriter.Warning(exc, "Pinging failed.");
        }
        finally
        {
            Interlocked.Decrement(ref m_InBackgroundCall);
        }

        // Also checked after failed pings, so crossing the retry limit raises StatusChanged even
        // when no reply arrived.
        if (SlaveStatusChanged(disableForegroundUpdates) || slaveStatusChanged)
        {
            m_TraceWriter.Information("Status has changed to " + Status.ToString());
            DelegateHelper.RaiseEvent(this, StatusChanged);
        }

        if (fpsValueChanged)
        {
            DelegateHelper.RaiseEvent(this, FpsChanged);
        }

        if (evaluatedBackgroundChanged)
        {
            DelegateHelper.RaiseEvent(this, EvaluatedBackgroundStatusChanged);
        }
    }

    /// <summary>
    /// Resets the snapshot to the placeholder once failures exceed MaxRetries. Returns true only
    /// for that transition, and not for a background call while a scope is open.
    /// </summary>
    bool SlaveStatusChanged(bool isFromForeground)
    {
        lock (m_InterlockingData)
        {
            if (isFromForeground && m_ForegroundUpdateIsDisabled)
                return false;

            // After more than NetworkTimings.MaxRetries failed or mismatched pings in a row, the
            // status falls back to NotConnected and the counter restarts from zero. Once the
            // status is already NotConnected, this does not fire again.
            if (m_PingData.SlaveStatus != sc_UnknownPingData.SlaveStatus && m_RequestAttemptsSinceStatusObtained > NetworkTimings.MaxRetries)
            {
                m_PingData = sc_UnknownPingData; //update to unknown status
                m_RequestAttemptsSinceStatusObtained = 0;
                return true;
            }
        }

        return false;
    }

    void PingCallback(object state)
    {
        lock (m_InterlockingData)
        {
            if (m_ForegroundUpdateIsDisabled)
                return;

            // When the status has fallen back to NotConnected, timer pings stop. Only foreground
            // updates, such as commands or WaitForStatus, can bring the status back.
            if (Status == SlaveStatus.NotConnected) //we shouldn't ping if not connected
                return;

            // Skips a tick that comes less than half a RetryInterval after the last accepted ping.
            if ((m_SlaveChrono.Value - m_LastPingChrono).Ticks < NetworkTimings.RetryInterval.Ticks / 2) //we should skip ping if the ping is called to early 
                return;

            // Raises the minimum by max(1 ms, current minimum) times RetryInterval in minutes. For
            // example, with a 1-second interval (about 0.0167 min), a 20 ms minimum grows by about
            // 0.33 ms per tick. A later ping can then count as fastest again and refresh the
            // average and offset.
            m_MinPingPeriod = m_MinPingPeriod.Add(
                                    TimeSpan.FromTicks((long)Math.Round(
                                        Math.Max(TimeSpan.FromMilliseconds(1).Ticks, m_MinPingPeriod.Ticks)
                                        * NetworkTimings.RetryInterval.TotalMinutes)));
        }

        // Runs outside m_InterlockingData because FullUpdate takes m_SyncRoot first, and holding
        // the inner lock here would invert the lock order.
        FullUpdate(true);
    }

    sealed class OperationScope : IDisposable
    {
        readonly SlaveConnection m_Connection;
        readonly bool m_SavedForegroundUpdateDisabled;
        public OperationScope(SlaveConnection connection)
        {
            // Saves the previous flag value before setting it, so that nested scopes restore
            // correctly.
            lock (connection.m_InterlockingData)
            {
                m_Connection = connection;
                m_SavedForegroundUpdateDisabled = connection.m_ForegroundUpdateIsDisabled;
                connection.m_ForegroundUpdateIsDisabled = true;
            }
        }
        public void Dispose()
        {
            lock (m_Connection.m_InterlockingData)
            {
                m_Connection.m_ForegroundUpdateIsDisabled = m_SavedForegroundUpdateDisabled;
            }
        }
    };
}
