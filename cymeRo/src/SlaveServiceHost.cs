/*
 * Hosts a WCF service through which a remote master drives this node. StartHost opens a TCP
 * ServiceHost on a free port. Connect creates a single session with its own clock, and every later
 * call must quote that session id before it is forwarded to the ISlaveNode. Ping keeps the session
 * alive and lets the master correct the clock. A timer started in Connect compares the clock with
 * the last ping and stops recording when too long has passed. All session state sits behind one
 * lock.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.Threading;
using cytaRia;
using cymeRo.Communication.Distributed.MainOperations;
using cymeRo.Base.VideoSource;

/// <summary>
/// Single instance mode makes WCF use this one object for every call, so session state lives in
/// fields guarded by syncRoot. Exception details are returned to callers in faults.
/// </summary>
[global::System.ServiceModel.ServiceBehavior(InstanceContextMode = global::System.ServiceModel.InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
internal sealed class SlaveServiceHost : IDisposable, global::cymeRo.Communication.Distributed.MainOperations.ISlaveService
{
	private static readonly global::cytaRia.TraceWriter Log = new global::cytaRia.TraceWriter(EncryptedResourceLoader.GetString(382333644));

	private readonly ISlaveNode node;

	private ServiceHost serviceHost;

	/// <summary>
	/// Session clock created in Connect from the master's offset. It is null when no session is
	/// connected, and Ping and EnterLiveMode check for that.
	/// </summary>
	private LeaseChronometer chronometer;

	/// <summary>
	/// Session-clock reading taken at Connect and at each accepted Ping; the watchdog measures
	/// elapsed time from it.
	/// </summary>
	private TimeSpan lastPingTime;

	private Timer watchdogTimer;

	private IPEndPoint endpoint;

	private readonly object syncRoot = new object();

	/// <summary>
	/// Guid.Empty means no session; CheckSession never accepts it as a valid id.
	/// </summary>
	private Guid activeSession = Guid.Empty;


	public SlaveServiceHost(ISlaveNode node)
	{
		this.node = node;
	}


	public IPEndPoint GetEndpoint()
	{
		return endpoint;
	}


	private void SetEndpoint(IPEndPoint value)
	{
		endpoint = value;
	}


	public bool StartHost(cymeRo.Communication.NetworkAdapterInfo adapter)
	{
		Log.Information(EncryptedResourceLoader.GetString(382331204));
		lock (syncRoot)
		{
			global::System.ServiceModel.Channels.Binding binding = NetworkTimings.CreateTcpBinding();
			bool opened = false;
			// Up to three ports are tried. Only AddressAlreadyInUseException moves on to another
			// attempt; any other failure to open ends the method with false.
			int attemptsLeft = 3;
			IPEndPoint ipEndPoint;
			ServiceHost host;
			do
			{
				// Searches from 1024 to 49151, also passing 31415; a negative result means no port
				// was found.
				int port = PortFinder.FindFreePort(adapter.IPAddress, 1024, 49151, 31415);
				if (port < 0)
				{
					Log.Error(EncryptedResourceLoader.GetString(382331451));
					return false;
				}
				ipEndPoint = new IPEndPoint(adapter.IPAddress, port);
				string baseAddress = NetworkTimings.FormatEndPoint(ipEndPoint);
				// The host wraps this instance with no base addresses, and the endpoint carries
				// the full address.
				host = new global::System.ServiceModel.ServiceHost(this, new Uri[0]);
				host.AddServiceEndpoint(typeof(global::cymeRo.Communication.Distributed.MainOperations.ISlaveService), binding, new Uri(baseAddress));
				try
				{
					host.Open();
					opened = true;
				}
				catch (AddressAlreadyInUseException)
				{
					Log.Information(EncryptedResourceLoader.GetString(382333658), new object[]
					{
						ipEndPoint
					});
				}
				catch (Exception ex)
				{
					Log.Error(ex, EncryptedResourceLoader.GetString(382333450));
					return false;
				}
				if (opened)
				{
					break;
				}
			}
			while (--attemptsLeft > 0);
			if (!opened)
			{
				Log.Error(EncryptedResourceLoader.GetString(382334355), new object[]
				{
					3
				});
				return false;
			}
			// Fields change only after a successful open, so a failed start leaves the previous
			// host and endpoint as they were.
			serviceHost = host;
			SetEndpoint(ipEndPoint);
			Log.Information(EncryptedResourceLoader.GetString(382334421), new object[]
			{
				ipEndPoint
			});
		}
		return true;
	}


	public void Dispose()
	{
		Log.Information(EncryptedResourceLoader.GetString(382331089));
		lock (syncRoot)
		{
			// Teardown order is timer, session id, host (Abort, with errors only logged), then
			// clock and endpoint, all under the same lock the service calls take.
			if (watchdogTimer != null)
			{
				watchdogTimer.Dispose();
				watchdogTimer = null;
			}
			if (activeSession != Guid.Empty)
			{
				Log.Information(EncryptedResourceLoader.GetString(382333480), new object[]
				{
					activeSession
				});
				activeSession = Guid.Empty;
			}
			if (serviceHost != null)
			{
				try
				{
					serviceHost.Abort();
				}
				catch (Exception ex)
				{
					Log.Warning(ex, null);
				}
				serviceHost = null;
			}
			chronometer = null;
			SetEndpoint(null);
		}
		Log.Information(EncryptedResourceLoader.GetString(382331252));
	}


	/// <summary>
	/// Times out when the session clock runs more than HeartbeatTimeout past lastPingTime, e.g. a
	/// last ping at 10 s with clock reading 10 s plus the timeout plus any extra. The check holds
	/// the lock, but StopRecording is called after releasing it.
	/// </summary>
	private void OnWatchdogTimer(object state)
	{
		bool timedOut = false;
		lock (syncRoot)
		{
			if (chronometer != null && chronometer.Value > lastPingTime + NetworkTimings.HeartbeatTimeout)
			{
				Log.Warning(EncryptedResourceLoader.GetString(382333511));
				timedOut = true;
			}
		}
		if (timedOut)
		{
			node.StopRecording();
		}
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.Connect(string hostName, Guid masterId, TimeSpan clockOffset, out Guid newSessionId)
	{
		newSessionId = Guid.Empty;
		Log.Information(EncryptedResourceLoader.GetString(382333521), new object[]
		{
			hostName,
			masterId,
			clockOffset
		});
		lock (syncRoot)
		{
			// Only one session at a time: a second Connect while one is active is refused instead
			// of replacing it.
			if (activeSession != Guid.Empty)
			{
				Log.Warning(EncryptedResourceLoader.GetString(382333556));
				return false;
			}
			// If node.Connect throws, the new clock is cleared again and no session id is issued.
			chronometer = new LeaseChronometer(clockOffset);
			try
			{
				node.Connect(hostName, masterId);
			}
			catch (Exception ex)
			{
				Log.Error(ex, null);
				chronometer = null;
				return false;
			}
			// Starting lastPingTime at connect time makes the first timeout count from here.
			lastPingTime = chronometer.Value;
			// The watchdog first fires after one RetryInterval and then repeats every
			// RetryInterval.
			watchdogTimer = new Timer(OnWatchdogTimer, null, NetworkTimings.RetryInterval, NetworkTimings.RetryInterval);
			// The same new id is stored and returned; the master must pass it to every later call.
			activeSession = (newSessionId = Guid.NewGuid());
			return true;
		}
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.Disconnect(Guid sessionId)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336432), new object[]
		{
			sessionId
		});
		lock (syncRoot)
		{
			// After the id is accepted, errors from node.Disconnect are only logged. The session
			// and clock are cleared regardless and true is returned.
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382336474)))
			{
				return false;
			}
			if (watchdogTimer != null)
			{
				watchdogTimer.Dispose();
				watchdogTimer = null;
			}
			try
			{
				node.Disconnect();
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
			}
			activeSession = Guid.Empty;
			chronometer = null;
			return true;
		}
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.Ping(Guid sessionId, long sequentialNumber, int? clockCorrection, out PingData result)
	{
		LeaseChronometer currentChronometer;
		lock (syncRoot)
		{
			// Only the reference is taken under the lock; the clock is read outside it.
			currentChronometer = chronometer;
		}
		if (currentChronometer == null)
		{
			result = default(PingData);
			return false;
		}
		TimeSpan timeSpan = currentChronometer.Value;
		if (clockCorrection != null)
		{
			// The returned timestamp includes the correction. For example, a clock at 10 000 ms
			// with correction -20 gives 9 980 ms, and Extend below also moves the clock itself by
			// -20.
			timeSpan = timeSpan.Add(TimeSpan.FromMilliseconds(clockCorrection.Value));
		}
		// Defaults are set before the session check, so the out value is filled on the false
		// return as well.
		result = default(PingData);
		result.SequentialNumber = sequentialNumber;
		result.TimeStamp = timeSpan;
		result.SlaveStatus = SlaveStatus.NotConnected;
		result.FramesPerSecond = 0f;
		result.BackgroundStatus = default(cymeRo.Communication.Distributed.MainOperations.BackgroundStatus);
		lock (syncRoot)
		{
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382336489)))
			{
				return false;
			}
			if (clockCorrection != null)
			{
				// Corrections beyond 50 ms either way are only logged, and only once the clock has
				// already been extended. The first non-zero correction is never warned about, and
				// a zero correction does not count.
				if (currentChronometer.IsExtended() && Math.Abs(clockCorrection.Value) > 50)
				{
					Log.Warning(string.Format(EncryptedResourceLoader.GetString(382336510), clockCorrection));
				}
				currentChronometer.Extend(clockCorrection.Value);
			}
			// Storing the corrected time restarts the watchdog countdown.
			lastPingTime = timeSpan;
		}
		// Node status, frame rate and background status are gathered outside the lock.
		result.SlaveStatus = node.Status;
		result.FramesPerSecond = node.GetFrameRate();
		result.BackgroundStatus = node.GetBackgroundStatus();
		return true;
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.PrepareForRecording(Guid sessionId, cymeRo.Base.VideoSource.VideoMode videoMode, string recordingName, double framesPerSecond, string outputFolder)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336280), new object[]
		{
			sessionId,
			videoMode,
			recordingName
		});
		lock (syncRoot)
		{
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382336335)))
			{
				return false;
			}
			try
			{
				node.PrepareRecording(videoMode, recordingName, framesPerSecond, outputFolder);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
				return false;
			}
		}
		return true;
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.StartRecording(Guid sessionId, TimeSpan startTime)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336341), new object[]
		{
			sessionId,
			startTime
		});
		lock (syncRoot)
		{
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382336374)))
			{
				return false;
			}
			try
			{
				// Shifting by -startTime yields a clock measured from the start time. For example,
				// a session clock at 4.9 s with startTime 5 s reads -0.1 s, and is shifted by +0.1
				// s so recording starts at zero now. A reading of RetryInterval or more throws, so
				// the call returns false.
				IChronometer recordingChronometer = Chronometers.Shift(chronometer, -startTime);
				TimeSpan elapsed = recordingChronometer.Value;
				if (elapsed.Ticks < 0L)
				{
					string message = string.Format(EncryptedResourceLoader.GetString(382336129), elapsed);
					Log.Warning(message);
					recordingChronometer = Chronometers.Shift(recordingChronometer, -elapsed);
				}
				else if (elapsed >= NetworkTimings.RetryInterval)
				{
					string message2 = string.Format(EncryptedResourceLoader.GetString(382336045), elapsed.TotalSeconds);
					throw new InvalidOperationException(message2);
				}
				node.StartRecording(recordingChronometer);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
				return false;
			}
		}
		return true;
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.StopRecording(Guid sessionId)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336899), new object[]
		{
			sessionId
		});
		lock (syncRoot)
		{
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382336938)))
			{
				return false;
			}
			try
			{
				node.PrepareBroadcast();
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
				return false;
			}
		}
		return true;
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.ConcludeRecording(Guid sessionId, out SlaveRecordingResult recordingResult)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336950), new object[]
		{
			sessionId
		});
		recordingResult = null;
		lock (syncRoot)
		{
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382336985)))
			{
				return false;
			}
			try
			{
				string videoFileName;
				cymeRo.Base.Statistics.VideoRecordStatistics videoRecordStatistics;
				Exception error;
				node.GetRecordingResult(out videoFileName, out videoRecordStatistics, out error);
				recordingResult = new SlaveRecordingResult(videoFileName, videoRecordStatistics, error);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
				return false;
			}
		}
		return true;
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.EvaluateBackground(Guid sessionId, TimeSpan duration, out TimeSpan timeShift)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336993), new object[]
		{
			sessionId,
			duration
		});
		timeShift = TimeSpan.Zero;
		lock (syncRoot)
		{
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382336798)))
			{
				return false;
			}
			try
			{
				node.GetTimeShift(duration, out timeShift);
				return true;
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
				return false;
			}
		}
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.DiscardBackground(Guid sessionId)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336805), new object[]
		{
			sessionId
		});
		lock (syncRoot)
		{
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382333085)))
			{
				return false;
			}
			try
			{
				node.ResetBackground();
				return true;
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
				return false;
			}
		}
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.StartFileTransferService(Guid sessionId, out IPEndPoint serviceEndPoint)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336840), new object[]
		{
			sessionId
		});
		serviceEndPoint = null;
		lock (syncRoot)
		{
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382336868)))
			{
				return false;
			}
			try
			{
				node.GetServiceEndPoint(out serviceEndPoint);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
				return false;
			}
		}
		return true;
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.DeleteVideoFile(Guid sessionId, string fileName)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336645), new object[]
		{
			sessionId,
			fileName
		});
		lock (syncRoot)
		{
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382336677)))
			{
				return false;
			}
			try
			{
				node.SetRecordingId(fileName);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
				return false;
			}
		}
		return true;
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.Reset(Guid sessionId)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336719), new object[]
		{
			sessionId
		});
		lock (syncRoot)
		{
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382333934)))
			{
				return false;
			}
			try
			{
				node.CancelPreparation();
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
				return false;
			}
		}
		return true;
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.EnterLiveMode(Guid sessionId, Guid liveModeId, int mode)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336734), new object[]
		{
			sessionId,
			liveModeId,
			mode
		});
		lock (syncRoot)
		{
			// Live mode also requires the session clock, which is handed to the node.
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382336763)) || chronometer == null)
			{
				return false;
			}
			try
			{
				node.SetLiveMode(liveModeId, mode, chronometer);
				return true;
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
				return false;
			}
		}
	}


	bool cymeRo.Communication.Distributed.MainOperations.ISlaveService.ExitLiveMode(Guid sessionId)
	{
		Log.Information(EncryptedResourceLoader.GetString(382336519), new object[]
		{
			sessionId
		});
		lock (syncRoot)
		{
			if (!CheckSession(sessionId, EncryptedResourceLoader.GetString(382336559)))
			{
				return false;
			}
			try
			{
				node.Shutdown();
				return true;
			}
			catch (Exception ex)
			{
				Log.Warning(ex, null);
				return false;
			}
		}
	}


	/// <summary>
	/// Callers hold syncRoot. An id that does not match is rejected, and so is Guid.Empty, so with
	/// no active session even the empty id fails.
	/// </summary>
	private bool CheckSession(Guid sessionId, string operation)
	{
		if (activeSession != sessionId || sessionId == Guid.Empty)
		{
			Log.Warning(EncryptedResourceLoader.GetString(382336572), new object[]
			{
				operation,
				activeSession,
				sessionId
			});
			return false;
		}
		return true;
	}


	/// <summary>
	/// Reading is the shifted base clock plus the summed corrections. For example, base 2 s after
	/// Extend(30) and Extend(-10) reads 2.020 s. Extend(0) changes nothing, including the extended
	/// flag.
	/// </summary>
	private sealed class LeaseChronometer : IChronometer
	{
		public LeaseChronometer(TimeSpan initialTime)
		{
			baseChronometer = Chronometers.Shift(Chronometers.FromNow(), initialTime);
		}


		public TimeSpan Value
		{
			get
			{
				// Value adds offsetMilliseconds to the base clock's reading each time it is read.
				return baseChronometer.Value.Add(TimeSpan.FromMilliseconds(offsetMilliseconds));
			}
		}


		public bool IsExtended()
		{
			return extended;
		}


		public void Extend(int milliseconds)
		{
			if (milliseconds != 0)
			{
				offsetMilliseconds += milliseconds;
				extended = true;
			}
		}


		private readonly IChronometer baseChronometer;


		/// <summary>
		/// Extend updates this with a read-then-write; in the code shown it is called only under
		/// syncRoot.
		/// </summary>
		private volatile int offsetMilliseconds;


		private volatile bool extended;
	}
}
