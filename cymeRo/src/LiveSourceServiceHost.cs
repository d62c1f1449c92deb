using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using cytaRia;
using cymeRo.Base.VideoSource;
using cymeRo.Communication;
using cymeRo.Communication.Realtime.MainOperations;
using zensaNix.VideoPanel;

/// <summary>
/// Minimal implementation of the live source service 
/// </summary>
[ServiceBehavior(
	InstanceContextMode = InstanceContextMode.Single,
	IncludeExceptionDetailInFaults = true)]
internal sealed class LiveSourceServiceHost : IDisposable, ILiveSourceService
{
	private static readonly TraceWriter log = new TraceWriter("LiveSourceService");

	private readonly ILiveSource source;
	/// <summary>
	/// Guards clientId, timer, latestClientPing and serviceHost; every service call and the timer
	/// callback take it before touching them.
	/// </summary>
	private readonly object syncRoot = new object();

	private ServiceHost serviceHost;
	private Timer timer;
	private Guid clientId = Guid.Empty;
	/// <summary>
	/// Starts at zero and is restarted by Connect and each valid Ping; the timer compares its
	/// elapsed value against the heartbeat timeout.
	/// </summary>
	private IChronometer latestClientPing = Chronometers.Zero;
	private IPEndPoint endpoint;

	/// <summary>
	/// Creates a new instance
	/// </summary>
	/// <param name="source"></param>
	public LiveSourceServiceHost(ILiveSource source)
	{
		this.source = source;
	}

	/// <summary>
	/// Default port to use to connect to a local live source
	/// </summary>
	/// <returns></returns>
	public static int GetDefaultPort()
	{
		// Not necessarily the port in use: OpenOnAdapter asks PortFinder for a free port, so read
		// the actual one from GetEndPoint.
		return 31416;
	}

	/// <summary>
	/// Connection endpoint
	/// </summary>
	public IPEndPoint GetEndPoint()
	{
		return endpoint;
	}

	/// <summary>
	/// Starts listening on the given network adapter
	/// </summary>
	/// <param name="adapter"></param>
	/// <returns></returns>
	public bool OpenOnAdapter(NetworkAdapterInfo adapter)
	{
		log.Information("Starting...");
		lock (syncRoot)
		{
			Binding binding = NetworkTimings.CreateTcpBinding();
			bool success = false;
			// A port found free can be taken before Open runs, so only
			// AddressAlreadyInUseException triggers another try; any other failure gives up at
			// once.
			int attemptsRemaining = 3;
			do
			{
				// Searches the registered port range 1024 to 49151; 31415 is passed as a preferred
				// value, one below the default port.
				int port = PortFinder.FindFreePort(adapter.IPAddress, 1024, 49151, 31415);
				if (port < 0)
				{
					log.Error("Failed to pick a port");
					return false;
				}

				IPEndPoint endpoint = new IPEndPoint(adapter.IPAddress, port);
				string uri = NetworkTimings.FormatEndPoint(endpoint);
				// Each attempt builds a new host; a failed one is not reused, since a faulted
				// ServiceHost cannot be reopened.
				ServiceHost serviceHost = new ServiceHost(this);
				serviceHost.AddServiceEndpoint(typeof(ILiveSourceService), binding, new Uri(uri));
				try
				{
					serviceHost.Open();
					success = true;
				}
				catch (AddressAlreadyInUseException)
				{
					log.Information("Port {0} is in use - too bad, will try another one...", endpoint);
				}
				catch (Exception ex)
				{
					log.Error(ex, "Failed to start the service");
					return false; // give up
				}

				if (success)
				{
					this.serviceHost = serviceHost;
					SetEndpoint(endpoint);
					log.Information("Live source service started on {0}", endpoint);
					break;
				}
			} while (--attemptsRemaining > 0);

			if (!success)
			{
				// Keep this count in step with attemptsRemaining above.
				log.Error("Could not find an open port after {0} attempts", 3);
				return false;
			}

			return true;
		}
	}

	/// <summary>
	/// Stops the service
	/// </summary>
	public void Dispose()
	{
		log.Information("Disposing...");
		lock (syncRoot)
		{
			// Timer goes first so no heartbeat tick runs against a host that is being torn down.
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
			}

			if (clientId != Guid.Empty)
			{
				log.Information("Disconnected from {0}", clientId);
				clientId = Guid.Empty;
			}

			if (serviceHost != null)
			{
				try
				{
					// Abort rather than Close, so disposing does not wait on connected clients to
					// finish.
					serviceHost.Abort();
				}
				catch (Exception ex)
				{
					log.Warning(ex);
				}
				serviceHost = null;
			}

			SetEndpoint(null);
		}
		log.Information("Disposed");
	}

	private void SetEndpoint(IPEndPoint endpoint)
	{
		this.endpoint = endpoint;
	}

	/// <summary>
	/// Runs on a thread-pool thread; the decision is made under the lock, but source.Disconnect is
	/// called outside it, so a slow source cannot block service calls meanwhile.
	/// </summary>
	private void Timer_Tick(object state)
	{
		bool timedOut = false;
		lock (syncRoot)
		{
			if (timer != null && latestClientPing.Value > NetworkTimings.HeartbeatTimeout)
			{
				log.Warning("Client has timed out");
				timedOut = true;
				timer.Dispose();
				timer = null;
				clientId = Guid.Empty;
			}
		}

		if (timedOut)
		{
			// clientId and the timer were cleared under the lock, so a new Connect can start a
			// fresh session.
			source.Disconnect();
		}
	}

	#region Implementation of ILiveSourceService

	/// <summary>
	/// Requests this device to start sending us data from its live source
	/// </summary>
	/// <param name="version"></param>
	/// <param name="id">Unique Identifier of the client</param>
	/// <param name="sessionId">Unique Identifier of this client session</param>
	/// <param name="connectionDetails">Connection details to establish a second data channel</param>
	/// <returns>Whether the device granted access</returns>
	bool ILiveSourceService.Connect(string version, Guid id, out Guid sessionId, out IPEndPoint connectionDetails)
	{
		sessionId = Guid.Empty;
		connectionDetails = null;

		log.Information("Connect({0}, {1})...", version, id);
		lock (syncRoot)
		{
			// Rejects rather than replaces an existing session, so a client that vanished without
			// disconnecting blocks others.
			if (clientId != Guid.Empty)
			{
				log.Warning("Received a connection request while there is an active client session");
				return false;
			}

			try
			{
				// Asked before any session state changes; if it throws, the service stays free for
				// another Connect.
				connectionDetails = source.GetEndPoint(version, id);
			}
			catch (Exception ex)
			{
				log.Error(ex);
				return false;
			}

			latestClientPing = Chronometers.FromNow();
			// First tick after one RetryInterval, then every RetryInterval; the timeout is only
			// noticed on a tick, so detection can lag by up to one interval.
			timer = new Timer(Timer_Tick, null, NetworkTimings.RetryInterval, NetworkTimings.RetryInterval);
			// The session id returned is new for each connection, not the id the client sent;
			// later calls must pass this value.
			clientId = sessionId = Guid.NewGuid();
			return true;
		}
	}

	/// <summary>
	/// Tells the device that we don't want to communicate with it anymore
	/// </summary>
	/// <returns>Whether successful</returns>
	bool ILiveSourceService.Disconnect(Guid id)
	{
		log.Information("Disconnect({0})", id);
		lock (syncRoot)
		{
			if (!ValidateClient(id, nameof(ILiveSourceService.Disconnect)))
			{
				return false;
			}

			// Stopped before DisconnectClient so a tick cannot report a timeout for a session
			// being closed on purpose.
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
			}

			try
			{
				source.ForceDisconnect();
			}
			catch (Exception ex)
			{
				log.Warning(ex);
			}
			// Cleared even if DisconnectClient threw, so a failing source never leaves the service
			// locked to a dead session.
			clientId = Guid.Empty;
			return true;
		}
	}

	/// <summary>
	/// Lets the device know that the program is still running on the client, and gets status from the device
	/// </summary>
	/// <param name="id"></param>
	/// <param name="pingData"></param>
	/// <returns></returns>
	bool ILiveSourceService.Ping(Guid id, out PingData pingData)
	{
		pingData = new PingData
		{
			LiveSourceStatus = LiveSourceStatus.NotConnected,
			FramesPerSecond = 0f,
		};
		lock (syncRoot)
		{
			if (!ValidateClient(id, nameof(ILiveSourceService.Ping)))
			{
				return false;
			}
			latestClientPing = Chronometers.FromNow();
		}
		// Status and fps are read outside the lock so slow source queries do not hold up other
		// calls.
		pingData.LiveSourceStatus = source.Status;
		pingData.FramesPerSecond = source.MinimumCaptureFramesPerSecond;
		return true;
	}

	/// <summary>
	/// Prepares the device for recording
	/// </summary>
	/// <param name="id"></param>
	/// <param name="savePath"></param>
	/// <param name="identifier"></param>
	/// <returns></returns>
	bool ILiveSourceService.PrepareForRecording(Guid id, string savePath, string identifier)
	{
		log.Information("PrepareForRecording({0}, {1}, {2})", id, savePath, identifier);
		lock (syncRoot)
		{
			if (!ValidateClient(id, nameof(ILiveSourceService.PrepareForRecording)))
			{
				return false;
			}

			try
			{
				source.SetCredentials(savePath, identifier);
			}
			catch (Exception ex)
			{
				log.Warning(ex);
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Starts recording on the live source
	/// </summary>
	bool ILiveSourceService.StartRecording(Guid id)
	{
		log.Information("StartRecording({0})", id);
		lock (syncRoot)
		{
			if (!ValidateClient(id, nameof(ILiveSourceService.StartRecording)))
			{
				return false;
			}

			try
			{
				source.TriggerRecording();
			}
			catch (Exception ex)
			{
				log.Warning(ex);
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Stops recording on the live source
	/// </summary>
	bool ILiveSourceService.StopRecording(Guid id)
	{
		log.Information("StopRecording({0})", id);
		lock (syncRoot)
		{
			if (!ValidateClient(id, nameof(ILiveSourceService.StopRecording)))
			{
				return false;
			}

			try
			{
				source.Open();
			}
			catch (Exception ex)
			{
				log.Warning(ex);
				return false;
			}
		}
		return true;
	}
	
	private bool ValidateClient(Guid id, string message)
	{
		// Guid.Empty is refused even when no session exists, where clientId is also empty;
		// otherwise an empty id would pass.
		if (clientId != id || id == Guid.Empty)
		{
			log.Warning("Received {0} with unexpected client (expected {1}, got {2})", message, clientId, id);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Prepares the device to broadcast
	/// </summary>
	bool ILiveSourceService.PrepareForBroadcasting(Guid id, bool useDesiredStartTime, TimeSpan? desiredStartTime, out TimeSpan actualStartTime, out string errorMessage)
	{
		log.Information("PrepareForBroadcasting({0})", id);
		bool result = true;
		lock (syncRoot)
		{
			if (!ValidateClient(id, nameof(ILiveSourceService.PrepareForBroadcasting)))
			{
				actualStartTime = TimeSpan.Zero;
				errorMessage = "ValidateClient failed";
				result = false;
			}
			else
			{
				try
				{
					result = source.TryGetDelay(useDesiredStartTime, desiredStartTime, out actualStartTime, out errorMessage);
				}
				catch (Exception ex)
				{
					log.Warning(ex);
					actualStartTime = TimeSpan.Zero;
					errorMessage = ex.Message;
					result = false;
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Requests the device to start broadcasting according to the data set during the last <see cref="ILiveSourceService.PrepareForBroadcasting(Guid,bool,System.TimeSpan?,out System.TimeSpan,out string)"/> call
	/// </summary>
	/// <param name="id"></param>
	/// <returns></returns>
	bool ILiveSourceService.StartBroadcasting(Guid id, CameraOrientationData[] cameraData, float renderRate)
	{
		log.Information("StartBroadcasting({0})", id);
		lock (syncRoot)
		{
			if (!ValidateClient(id, nameof(ILiveSourceService.StartBroadcasting)))
			{
				return false;
			}

			try
			{
				// A null cameraData array throws here and is reported as false by the catch below.
				source.UploadTriangles(cameraData.Select(m => m.ToCameraOrientation()).ToArray(), renderRate);
			}
			catch (Exception ex)
			{
				log.Warning(ex);
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Stops broadcasting on the live source
	/// </summary>
	bool ILiveSourceService.StopBroadcasting(Guid id)
	{
		log.Information("StopBroadcasting({0})", id);
		lock (syncRoot)
		{
			if (!ValidateClient(id, nameof(ILiveSourceService.StopBroadcasting)))
			{
				return false;
			}

			try
			{
				source.Restart2();
			}
			catch (Exception ex)
			{
				log.Warning(ex);
				return false;
			}
		}

		return true;
	}

	#endregion
}
