/*
 * Manages one WCF channel to a remote live source service. Connect opens the channel, registers a
 * connection id and starts a timer that keeps pinging the service. The recording and broadcasting
 * methods each call one service operation, and only when the last pinged status is an allowed one.
 * mSyncLocker guards the channel and connection id, and mStateLocker guards the cached ping data,
 * failure count and suspension flag. Ping results update the cached status and frame rate and
 * raise change events, and too many consecutive failed pings force the status back to
 * NotConnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net;
using System.Threading;
using cytaRia;
using cymeRo.Communication.Realtime;
using cymeRo.Communication.Realtime.MainOperations;


internal sealed class LiveSourceClient : IDisposable
{
  #region Constructors

  /// <summary>
  /// The trace writer's prefix is built from the sensor's address and host name; the ping-time
  /// baseline set here is reset again by Connect.
  /// </summary>
  public LiveSourceClient(LiveSourceInfo sensorInfo)
  {
    mTraceWriter = new TraceWriter(string.Format(EncryptedResourceLoader.GetString(382335159), sensorInfo.IPAddress, sensorInfo.HostName));
    mSensorInfo = sensorInfo;
    mLastPingResultProcessTime = mCurrentTimeAccessor.Value;
  }
  #endregion

  #region Public Properties

  /// <summary>
  /// Read under mStateLocker so callers see a whole PingData as written by ProcessPingResult or
  /// UpdateStatus; it is NotConnected until a ping succeeds.
  /// </summary>
  public LiveSourceStatus Status
  {
    get
    {
      lock (mStateLocker)
      {
        return mPingData.LiveSourceStatus;
      }
    }
  }

  public float FramesPerSecond
  {
    get
    {
      lock (mStateLocker)
      {
        return mPingData.FramesPerSecond;
      }
    }
  }
  #endregion

  #region Public Methods

  /// <summary>
  /// Returns null when a channel already exists or connecting fails; otherwise starts the ping
  /// timer, whose first tick and period are both NetworkTimings.RetryInterval, and pings once
  /// synchronously so Status reflects the service before returning.
  /// </summary>
  public ConnectedSource Connect()
  {
    mTraceWriter.Information("Connect method started.");

    IPEndPoint sonarEndPoint;

    lock (mSyncLocker)
    {
      // TryConnect runs under mSyncLocker, so two concurrent Connect calls cannot both create a
      // channel.
      sonarEndPoint = TryConnect();

      if (sonarEndPoint == null)
        return null;

      // With the baseline reset, timer ticks skip pinging until half a RetryInterval has passed
      // since connecting.
      mLastPingResultProcessTime = mCurrentTimeAccessor.Value;
      mPingTimer = new Timer(PingTimerCallback, null, NetworkTimings.RetryInterval, NetworkTimings.RetryInterval);
    }

    var endPoints = new ConnectedSource(sonarEndPoint, mSensorInfo.HostName);
    // isInProcess is false here, so this ping updates state even while a suspension is active.
    ProcessPingResult(false);
    mTraceWriter.Information("Connect method completed.");

    return endPoints;
  }

  /// <summary>
  /// Holds a suspension so any timer ping still in flight discards its result, then under
  /// mSyncLocker stops the timer, asks the service to end a registered connection and closes the
  /// channel; exceptions from Disconnect are logged rather than thrown.
  /// </summary>
  public void Dispose()
  {
    mTraceWriter.Information("Dispose method started.");

    using (BeginSuspension())
    {
      lock (mSyncLocker)
      {
        if (mPingTimer != null)
        {
          mPingTimer.Dispose();
          mPingTimer = null;
        }

        if (mConnectionId != Guid.Empty)
        {
          if (mLiveSourceService != null)
          {
            try
            {
              if (mLiveSourceService.Disconnect(mConnectionId))
              {
                mTraceWriter.Warning("Failed to disconnect connection with id '{0}'.", mConnectionId);
              }
            }
            catch (Exception e)
            {
              mTraceWriter.Warning(e);
            }
          }
          // With the id cleared, later ProcessPingResult calls return before pinging.
          mConnectionId = Guid.Empty;
        }
        
        DisposeLiveSourceService();
      }
    }

    mTraceWriter.Information("Dispose method completed.");
  }

  public LiveSourceInfo GetSourceInfo()
  {
    return mSensorInfo;
  }


  /// <summary>
  /// Lock-free subscribe: Delegate.Combine is retried until CompareExchange confirms no other
  /// thread replaced the handler list in between.
  /// </summary>
  public void AddStatusChanged(EventHandler value)
  {
    EventHandler originalValue = mSensorStatusChanged;
    EventHandler propagatedValue;

    do
    {
      propagatedValue = originalValue;
      EventHandler updatedValue = (EventHandler)Delegate.Combine(propagatedValue, value);
      originalValue = Interlocked.CompareExchange(ref mSensorStatusChanged, updatedValue, propagatedValue);
    }
    while (originalValue != propagatedValue);
  }

  /// <summary>
  /// Same compare-and-swap loop with Delegate.Remove; removing a handler that was never added
  /// leaves the list unchanged.
  /// </summary>
  public void RemoveStatusChanged(EventHandler value)
  {
    EventHandler originalValue = mSensorStatusChanged;
    EventHandler propagatedValue;

    do
    {
      propagatedValue = originalValue;
      EventHandler updatedValue = (EventHandler)Delegate.Remove(propagatedValue, value);
      originalValue = Interlocked.CompareExchange(ref mSensorStatusChanged, updatedValue, propagatedValue);
    }
    while (originalValue != propagatedValue);
  }

  /// <summary>
  /// Same lock-free subscribe loop, applied to the frame-rate handler list.
  /// </summary>
  public void AddFramesPerSecondChanged(EventHandler value)
  {
    EventHandler originalValue = mFrameRateUpdated;
    EventHandler propagatedValue;

    do
    {
      propagatedValue = originalValue;
      EventHandler updatedValue = (EventHandler)Delegate.Combine(propagatedValue, value);
      originalValue = Interlocked.CompareExchange(ref mFrameRateUpdated, updatedValue, propagatedValue);
    }
    while (originalValue != propagatedValue);
  }

  public void RemoveFramesPerSecondChanged(EventHandler value)
  {
    EventHandler originalValue = mFrameRateUpdated;
    EventHandler propagatedValue;

    do
    {
      propagatedValue = originalValue;
      EventHandler updatedValue = (EventHandler)Delegate.Remove(propagatedValue, value);
      originalValue = Interlocked.CompareExchange(ref mFrameRateUpdated, updatedValue, propagatedValue);
    }
    while (originalValue != propagatedValue);
  }

  /// <summary>
  /// Allowed only while Broadcasting; in any other status EnsureState throws
  /// InvalidOperationException before calling the service, and a service failure or exception gives
  /// false.
  /// </summary>
  public bool PrepareRecording(string name, string description)
  {
    mTraceWriter.Information("PrepareForRecording method (folderPath={0}) started.", name);

    return EnsureState(() => mLiveSourceService.PrepareForRecording(mConnectionId, name, description),
                       string.Format("Failed whilst preparing for recording (guid='{0}', folder='{1}', pattern='{2}').",
                                     mConnectionId, name, description),
                       LiveSourceStatus.Broadcasting,
                       true);
  }

  /// <summary>
  /// Allowed only while RecordingPrepared.
  /// </summary>
  public bool StartRecording()
  {
    mTraceWriter.Information("StartRecording method started.");

    return EnsureState(() => mLiveSourceService.StartRecording(mConnectionId),
                       string.Format("Failed to start recording (guid='{0}').", mConnectionId),
                       LiveSourceStatus.RecordingPrepared,
                       true);
  }

  /// <summary>
  /// Allowed only while Recording.
  /// </summary>
  public bool StopRecording()
  {
    mTraceWriter.Information("StopRecording method started.");

    return EnsureState(() => mLiveSourceService.StopRecording(mConnectionId),
                       string.Format("Failed to stop recording (guid='{0}').", mConnectionId),
                       LiveSourceStatus.Recording,
                       true);
  }

  public TimeSpan GetWaitTimeout()
  {
    return mStateTimeout;
  }

  public void SetWaitTimeout(TimeSpan timeout)
  {
    mStateTimeout = timeout;
  }

  /// <summary>
  /// Polls for as long as Status equals the given status, sleeping minWaitInterval (50 ms by
  /// default) and pinging after each sleep, and returns false once elapsed time exceeds
  /// maxWaitInterval (default GetWaitTimeout); with 50 ms and 1 s that is roughly 20 pings.
  /// </summary>
  public bool WaitForStatus(LiveSourceStatus status, TimeSpan? minWaitInterval, TimeSpan? maxWaitInterval)
  {
    mTraceWriter.Information("WaitForStatus method (status={0}) started." + status);

    TimeSpan waitInterval = minWaitInterval ?? TimeSpan.FromMilliseconds(50);
    TimeSpan timeout = maxWaitInterval ?? GetWaitTimeout();
    IChronometer chronometer = Chronometers.FromNow();

    // The suspension keeps timer ticks from pinging alongside the loop, while the loop's own pings
    // use isInProcess false and still update the status.
    using (BeginSuspension())
    {
      while (Status == status)
      {
        if (chronometer.Value > timeout)
        {
          mTraceWriter.Warning("Failed to reach state '{0}'.", status);
          return false;
        }

        Thread.Sleep(waitInterval);
        ProcessPingResult(false);
      }
    }

    return true;
  }

  /// <summary>
  /// Allowed only while Connecting, and no ping is processed afterwards; returns true only if the
  /// service call succeeded and returned no failure message, and if the call throws the out values
  /// stay TimeSpan.Zero and null.
  /// </summary>
  public bool PrepareBroadcast(bool preferLowLatency, TimeSpan? timeout, out TimeSpan actDuration, out string failureMessage)
  {
    mTraceWriter.Information("PrepareForSaving method started.");

    if (mStatusWaiter != null)
      mStatusWaiter = BeginSuspension();

    TimeSpan resultDuration = TimeSpan.Zero;
    string errorMessage = null;

    // A lambda cannot assign out parameters, so the service's results pass through the
    // resultDuration and errorMessage locals.
    bool retVal = EnsureState(() =>
                              {
                                bool attempt = mLiveSourceService.PrepareForBroadcasting(mConnectionId,
                                                                                         preferLowLatency,
                                                                                         timeout,
                                                                                         out resultDuration,
                                                                                         out errorMessage);
                                return attempt;
                              },
                              string.Format("Failed to prepare live session for saving (guid='{0}').", mConnectionId),
                              LiveSourceStatus.Connecting,
                              processPingResult: false);

    actDuration = resultDuration;
    failureMessage = errorMessage;
    return retVal && failureMessage == null;
  }

  /// <summary>
  /// Allowed only while BroadcastingPrepared; each orientation is converted with
  /// CameraOrientationData.FromCameraOrientation before sending, and any suspension stored in
  /// mStatusWaiter is released whatever the result.
  /// </summary>
  public bool StartBroadcast(Triangle[] orientations, float frameRate)
  {
    mTraceWriter.Information("Broadcast method (downscaleFactor={0}) started.");

    bool retVal = EnsureState(
      () => mLiveSourceService.StartBroadcasting(mConnectionId, orientations.Select(CameraOrientationData.FromCameraOrientation).
                                                                                   ToArray(), frameRate),
      string.Format("Failed to start broadcasting (guid='{0}').", mConnectionId),
      LiveSourceStatus.BroadcastingPrepared,
      true);

    if (mStatusWaiter != null)
    {
      mStatusWaiter.Dispose();
      mStatusWaiter = null;
    }

    return retVal;
  }

  /// <summary>
  /// Allowed only while Broadcasting.
  /// </summary>
  public bool StopBroadcast()
  {
    mTraceWriter.Information("StopBroadcast method started.");

    return EnsureState(() => mLiveSourceService.StopBroadcasting(mConnectionId),
                       string.Format("Failed to stop broadcasting (guid='{0}').", mConnectionId),
                       LiveSourceStatus.Broadcasting,
                       true);
  }
  #endregion

  #region Private Methods

  /// <summary>
  /// Single-status overload; a null desired status skips the status check entirely.
  /// </summary>
  private bool EnsureState(Func<bool> attempt, string message, LiveSourceStatus? desired, bool processPingResult)
  {
    return EnsureState(attempt, message, desired == null ? null : new[] { desired.Value }, processPingResult);
  }

  /// <summary>
  /// The status check and the service call run together under mSyncLocker, so they cannot
  /// interleave with Connect or Dispose; a null or empty array skips the check, and a false result
  /// or exception is logged and gives false.
  /// </summary>
  private bool EnsureState(Func<bool> attempt, string message, LiveSourceStatus[] endured, bool processPingResult)
  {
    lock (mSyncLocker)
    {
      if (endured != null && endured.Length != 0)
      {
        LiveSourceStatus currentStatus = Status;
        if (Array.IndexOf(endured, currentStatus) < 0)
          throw new InvalidOperationException("Ping is required prior to operation invocation.");
      }

      try
      {
        if (!attempt())
        {
          mTraceWriter.Warning(message);
          return false;
        }
      }
      catch (Exception e)
      {
        mTraceWriter.Warning(e);
        return false;
      }
    }

    // The follow-up ping runs after the lock is released, so its network call does not hold up
    // other users of mSyncLocker.
    if (processPingResult)
      ProcessPingResult(false);

    return true;
  }

  /// <summary>
  /// The returned scope sets mIsLocked until disposed; each scope restores the value it found, so
  /// nested scopes must be disposed in reverse order of creation.
  /// </summary>
  public IDisposable BeginSuspension()
  {
    var statusLock = new SuspensionScope(this);
    return statusLock;
  }

  private sealed class SuspensionScope
      : IDisposable
  {
    #region Private Fields

    private readonly LiveSourceClient mSensor;
    /// <summary>
    /// The flag value seen at creation, restored on Dispose so an outer scope stays in effect.
    /// </summary>
    private readonly bool mPreviousIsLocked;

    #endregion

    #region Public Constructors and Destructors

    public SuspensionScope(LiveSourceClient sensor)
    {
      lock (sensor.mStateLocker)
      {
        this.mSensor = sensor;
        this.mPreviousIsLocked = sensor.mIsLocked;
        sensor.mIsLocked = true;
      }
    }

    #endregion

    #region Public Methods and Operators

    public void Dispose()
    {
      lock (mSensor.mStateLocker)
      {
        this.mSensor.mIsLocked = this.mPreviousIsLocked;
      }
    }

    #endregion
  }


  /// <summary>
  /// A tick is skipped while suspended, while the status is NotConnected, or when a ping was
  /// processed less than half a RetryInterval ago; with a 2 s interval, a ping processed 0.8 s
  /// before the tick skips it.
  /// </summary>
  private void PingTimerCallback(object state)
  {
    lock (mStateLocker)
    {
      if (mIsLocked)
        return;

      if (Status == LiveSourceStatus.NotConnected)
        return;

      TimeSpan delta = mCurrentTimeAccessor.Value - mLastPingResultProcessTime;
      if (delta.Ticks < (NetworkTimings.RetryInterval.Ticks / 2))
        return;
    }

    // The ping runs outside mStateLocker, so Status readers are not blocked during the network
    // call.
    ProcessPingResult(true);
  }


  /// <summary>
  /// Only one ping runs at a time: mPingCounter counts callers, and any caller that is not first
  /// decrements it and returns without pinging or raising events.
  /// </summary>
  private void ProcessPingResult(bool isInProcess)
  {
    bool frameRateUpdated = false;
    int pingCounter = Interlocked.Increment(ref mPingCounter);

    try
    {
      if (pingCounter != 1)
        return;

      ILiveSourceService liveSourceService;
      Guid connectionId;

      lock (mSyncLocker)
      {
        liveSourceService = mLiveSourceService;
        connectionId = mConnectionId;

        if (liveSourceService == null || connectionId == Guid.Empty)
          return;
      }

      if (liveSourceService.Ping(connectionId, out PingData pingData))
      {
        lock (mStateLocker)
        {
          // A timer ping that finishes while a suspension is active discards its result, so it
          // cannot overwrite state the suspending caller relies on.
          if (isInProcess && mIsLocked)
            return;

          // The frame-rate event fires only when the rate moves by at least 0.01; a change from
          // 29.995 to 30.0 is ignored.
          frameRateUpdated = Math.Abs(pingData.FramesPerSecond - mPingData.FramesPerSecond) >= 0.01f;

          mPingData = pingData;
          mLastPingResultProcessTime = mCurrentTimeAccessor.Value;
          // A success resets the failure count, so the NotConnected fallback needs consecutive
          // failures.
          mLastConnectionFailed = 0;
        }
      }
      else
      {
        lock (mStateLocker)
        {
          if (isInProcess && mIsLocked)
            return;

          mLastConnectionFailed++;
        }

        mTraceWriter.Warning(EncryptedResourceLoader.GetString(382333816));
      }
    }
    catch (Exception e)
    {
      lock (mStateLocker)
      {
        if (isInProcess && mIsLocked)
          return;

        mLastConnectionFailed++;
      }

      mTraceWriter.Warning(e, "Failed while processing ping result");
    }
    finally
    {
      Interlocked.Decrement(ref mPingCounter);
    }

    // Events are raised outside the locks; the status event fires only for the forced fallback to
    // NotConnected, not for status changes carried by the ping data itself.
    if (UpdateStatus(isInProcess))
    {
      mTraceWriter.Information("Status changed to '{1}" + Status);

      DelegateHelper.RaiseEvent(this, mSensorStatusChanged);
    }

    if (frameRateUpdated)
    {
      DelegateHelper.RaiseEvent(this, mFrameRateUpdated);
    }
  }

  /// <summary>
  /// Close is tried first and Abort is used if it throws; the field is cleared afterwards so
  /// TryConnect can build a new channel. Every caller holds mSyncLocker.
  /// </summary>
  private void DisposeLiveSourceService()
  {
    if (mLiveSourceService != null)
    {
      try
      {
        ((ICommunicationObject)mLiveSourceService).Close();
      }
      catch (Exception e)
      {
        ((ICommunicationObject)mLiveSourceService).Abort();
        mTraceWriter.Warning(e);
      }
      mLiveSourceService = null;
    }
  }

  /// <summary>
  /// With MaxRetries 3, the fourth consecutive failure switches to NotConnected, resets the count
  /// and returns true; failures while already NotConnected return false.
  /// </summary>
  private bool UpdateStatus(bool isInProcess)
  {
    lock (mStateLocker)
    {
      if (isInProcess && mIsLocked)
        return false;

      if (mLastConnectionFailed > NetworkTimings.MaxRetries && mPingData.LiveSourceStatus != LiveSourceStatus.NotConnected)
      {
        mPingData = NotConnectedPingData;
        mLastConnectionFailed = 0;
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Returns null at once if a channel already exists; otherwise builds one whose operation timeout
  /// is NetworkTimings.ReconnectDelay and calls Connect, which fills mConnectionId and the returned
  /// endpoint, closing the channel and returning null on failure or exception.
  /// </summary>
  private IPEndPoint TryConnect()
  {
    if (mLiveSourceService != null)
      return null;

    try
    {
      Binding connectionBinding = NetworkTimings.CreateTcpBinding();
      string address = NetworkTimings.FormatEndPoint(mSensorInfo.ServiceEndPoint);
      var channelFactory = new ChannelFactory<ILiveSourceService>(connectionBinding);
      mLiveSourceService = channelFactory.CreateChannel(new EndpointAddress(address));
      ((IClientChannel)mLiveSourceService).OperationTimeout = NetworkTimings.ReconnectDelay;
    }
    catch (Exception e)
    {
      mTraceWriter.Error(e);
      return null;
    }

    IPEndPoint soundEndPoint;

    try
    {
      if (!mLiveSourceService.Connect(PortFinder.LocalHostName, mSensorInfo.AdvertisingId, out mConnectionId, out soundEndPoint))
      {
        mTraceWriter.Warning("Connection to live sensor source failed.");

        DisposeLiveSourceService();
        return null;
      }
    }
    catch (Exception e)
    {
      mTraceWriter.Error(e);

      DisposeLiveSourceService();
      return null;
    }

    return soundEndPoint;
  }
  #endregion

  #region Private Fields

  private readonly TraceWriter mTraceWriter;
  /// <summary>
  /// mSyncLocker guards the channel, connection id and timer; mStateLocker guards the ping data,
  /// suspension flag, failure count and last ping time.
  /// </summary>
  private readonly object mSyncLocker = new object();
  private readonly object mStateLocker = new object();
  private readonly IChronometer mCurrentTimeAccessor = Chronometers.Default;
  private readonly LiveSourceInfo mSensorInfo;

  private ILiveSourceService mLiveSourceService;
  private Timer mPingTimer;
  private bool mIsLocked;
  private TimeSpan mLastPingResultProcessTime;
  private int mLastConnectionFailed;

  /// <summary>
  /// Nonzero while ProcessPingResult calls are in progress; only the caller that raises it to 1
  /// pings.
  /// </summary>
  private volatile int mPingCounter;
  private Guid mConnectionId = Guid.Empty;
  private PingData mPingData = NotConnectedPingData;
  private TimeSpan mStateTimeout = NetworkTimings.HeartbeatTimeout;
  private static readonly PingData NotConnectedPingData = new PingData {LiveSourceStatus = LiveSourceStatus.NotConnected};

  private EventHandler mSensorStatusChanged;
  private EventHandler mFrameRateUpdated;

  /// <summary>
  /// Suspension released and cleared by StartBroadcast.
  /// </summary>
  private IDisposable mStatusWaiter;

  #endregion
}
