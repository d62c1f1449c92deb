/*
 * Accepts a single TCP client on a chosen network adapter. StartListening binds a listener on
 * either a fixed port or a free port found by PortFinder, then starts a background task that waits
 * for one client. When a client arrives, that task stores the client and its stream and starts the
 * connection timer under _syncRoot, then raises the connected event. Dispose closes the client,
 * the stream and the listener and resets the timer. Handlers are added and removed without the
 * lock, through compare-and-swap loops.
 */
using cytaRia;
using cymeRo.Communication;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

sealed class TcpConnection : IDisposable
{
	private readonly object _syncRoot = new object();
	private TcpListener _server;
	private TcpClient _connectedClient;
	private EventHandler _connected;
	private NetworkStream _connectionStream;
	private IPEndPoint _tcpEndpoint;

	private readonly System.Diagnostics.Stopwatch _connectionTimer = new System.Diagnostics.Stopwatch();

	private static readonly TraceWriter TraceWriter = new TraceWriter(EncryptedResourceLoader.GetString(382321774));

	public void AddConnectedHandler(EventHandler handler)
	{
		// Retries when another thread changed _connected between the read and the exchange, so
		// concurrent additions are not lost.
		for (EventHandler originalHandler = _connected, current = originalHandler;;)
		{
			EventHandler newHandler = (EventHandler)EventHandler.Combine(current, handler);
			EventHandler result = System.Threading.Interlocked.CompareExchange(ref _connected, newHandler, current);
			if (result == current)
				break;
			current = result;
		}
	}

	public void RemoveConnectedHandler(EventHandler handler)
	{
		for (EventHandler originalHandler = _connected, current = originalHandler;;)
		{
			// Same retry loop for removal; removing a handler that is not present leaves the list
			// unchanged.
			EventHandler newHandler = (EventHandler)EventHandler.Remove(current, handler);
			EventHandler result = System.Threading.Interlocked.CompareExchange(ref _connected, newHandler, current);
			if (result == current)
				break;
			current = result;
		}
	}

	public Stream GetStream()
	{
		// Null until a client has been accepted, and again after Dispose.
		lock (_syncRoot) return _connectionStream;
	}

	public IPEndPoint GetLocalEndPoint()
	{
		lock (_syncRoot) return _tcpEndpoint;
	}

	public bool IsOpened
	{
		// Becomes true once a client is accepted, not when listening starts.
		get { lock (_syncRoot) return (_connectionStream != null); }
	}

	public bool IsConnected
	{
		get { lock (_syncRoot) return ((_connectedClient != null) && _connectedClient.Connected); }
	}

	public TimeSpan GetElapsed()
	{
		// Zero before a client connects and after Dispose resets the timer.
		return _connectionTimer.Elapsed;
	}

	/// <summary>
	/// Opens connection
	/// </summary>
	/// <param name="netInterface">Network interface to use</param>
	/// <param name="port">Local port to use</param>
	/// <param name="randomPortAttempts">Number of attempts to find an unused port in range, 0 means use the specific port specified in <paramref name="port"/></param>
	/// <returns>Whether listening has started</returns>
	public bool StartListening(NetworkAdapterInfo netInterface, int port, int randomPortAttempts)
	{
		TraceWriter.Information("Open");
		lock (_syncRoot)
		{
			// The loop runs max(randomPortAttempts, 1) times: 3 gives three tries, while 0 or 1
			// gives a single try.
			int attemptsLeft = randomPortAttempts;
			bool isCreated = false;
			IPEndPoint endpoint;
			do
			{
				// With no random attempts the given port is used as is; otherwise a free port in
				// 1024 to 49151 is searched, and a negative result aborts.
				int candidatePort = randomPortAttempts <= 0 ? port : PortFinder.FindFreePort(netInterface.IPAddress, 1024, 49151, port);
				if (candidatePort < 0)
				{
					TraceWriter.Error("Failed to select TCP/IP port for server-to-client connnection");
					return false;
				}
				endpoint = new IPEndPoint(netInterface.IPAddress, candidatePort);
				try
				{
					_server = new TcpListener(endpoint);
					_server.Start();
					isCreated = true;
				}
				catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
				{
					// A busy port is only logged, and the loop tries another candidate; any other
					// error below ends with false.
					TraceWriter.Information(nameof(SocketError.AddressAlreadyInUse) + " at {0}", endpoint);
				}
				catch (Exception ex)
				{
					TraceWriter.Error(ex, null);
					return false;
				}
				if (isCreated)
					break;
			}
			while (--attemptsLeft > 0);
			if (!isCreated)
			{
				TraceWriter.Error(EncryptedResourceLoader.GetString(382334355), randomPortAttempts);
				return false;
			}
			_tcpEndpoint = endpoint;
			// Returns without waiting for a client; accepting runs on a pool thread outside the
			// lock.
			Task.Run(() => AcceptTcpClient(_server));
			TraceWriter.Information("Waiting for client connection at {0}", endpoint);
		}
		return true;
	}

	private void AcceptTcpClient(TcpListener server)
	{
		for (;;)
		{
			try
			{
				// Blocks until a client connects; a SocketException restarts the wait, and other
				// exceptions end the task.
				TcpClient client = server.AcceptTcpClient();
				lock (_syncRoot)
				{
					_connectedClient = client;
					_connectionStream = client.GetStream();
					_connectionTimer.Start();
				}
				TraceWriter.Information("{0} connected from {1}", server.LocalEndpoint, client.Client.RemoteEndPoint);
				// Raised outside the lock, after the stream and client are set, so handlers can
				// read them.
				_connected?.Invoke(this, new EventArgs());
			}
			catch (SocketException)
			{
				continue;
			}
			// Only the first accepted client is served; no further connections are accepted.
			break;
		}
	}

	/// <summary>
	/// Closes connection
	/// </summary>
	public void Dispose()
	{
		TraceWriter.Information(nameof(IDisposable.Dispose));
		lock (_syncRoot)
		{
			if ((_connectedClient != null) && _connectedClient.Connected)
				TraceWriter.Information("TCP/IP client {0} is disconnected by server", GetLocalEndPoint());
			_tcpEndpoint = null;
			if (_connectedClient != null)
			{
				_connectedClient.Close();
				_connectedClient.Dispose();
				_connectedClient = null;
			}
			if (_connectionStream != null)
			{
				_connectionStream.Close();
				_connectionStream = null;
			}
			if (_server != null)
			{
				_server.Stop();
				_server = null;
			}
			// Reset stops the timer and sets its elapsed time back to zero for GetElapsed.
			_connectionTimer.Reset();
		}
		TraceWriter.Information(nameof(IDisposable.Dispose) + " completed");
	}
}
