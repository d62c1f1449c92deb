/*
 * Serves one named-pipe client in message mode, exchanging newline-terminated JSON encoded as
 * UTF-16 little-endian. Start launches a background thread that waits for a client, raises the
 * connected event, then alternates between a read task and a write task until the pipe drops or
 * Dispose cancels. Each incoming message is deserialized into CallbackArgs and passed to the
 * processor factory. The serialized reply and any messages from Send share one queue, which the
 * write task drains whenever the AutoResetEvent is signalled. After that client disconnects, the
 * thread raises the disconnected event and ends.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using cytaRia;
using cymeRo.Properties;
using Newtonsoft.Json;

internal sealed class PipeServer : IDisposable
{
	private static readonly TraceWriter _tw = new TraceWriter(typeof(PipeServer));
	/// <summary>
	/// Little-endian, without a byte-order mark, used for both decoding requests and encoding
	/// replies.
	/// </summary>
	private static readonly Encoding _codepage = new UnicodeEncoding(false, false);

	private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
	private readonly ConcurrentQueue<string> _writeQueue = new ConcurrentQueue<string>();

	private readonly AutoResetEvent _receivedMessage = new AutoResetEvent(false);

	private readonly IProcessorFactory _handler;
	private readonly NamedPipeServerStream _pipeStream;
	private readonly Thread _pipeConnection;
	/// <summary>
	/// When set, every well-formed request is answered with the conflict message instead of being
	/// processed.
	/// </summary>
	private readonly bool _activeExclusive;
	private readonly string _conflictMessage;

	private volatile bool _disposed;
	private volatile bool _isConnected;

	private EventHandler _connectionEstablished;
	private EventHandler _connectionReleased;

	public PipeServer(string pipeName, IProcessorFactory handler, bool activeExclusive, string conflictMessage)
	{
		_handler = handler;
		_activeExclusive = activeExclusive;
		_conflictMessage = conflictMessage;

		_pipeStream = CreatePipeStream(pipeName);

		_pipeConnection = new Thread(PipeConnection)
		{
			Name = GetType().Name,
			IsBackground = true
		};
	}

	private static NamedPipeServerStream CreatePipeStream(string pipeName)
	{
		try
		{
			// A max-instances value of -1 allows as many instances as the system permits. The
			// asynchronous option is what the BeginWaitForConnection, ReadAsync and WriteAsync
			// calls rely on.
			return new NamedPipeServerStream(pipeName, PipeDirection.InOut, -1,
				PipeTransmissionMode.Message, PipeOptions.Asynchronous);
		}
		catch (IOException)
		{
			throw;
		}
		catch (UnauthorizedAccessException)
		{
			throw;
		}
	}

	public bool IsClosed()
	{
		return _disposed;
	}

	public void Dispose()
	{
		// Cancelling first wakes the worker's waits, so it can be joined before the handles it
		// uses are disposed.
		if (!_disposed)
		{
			_cancellationTokenSource.Cancel();
			_pipeConnection.JoinOrAbort(100);
			DisposableHelper.SafeDispose(_cancellationTokenSource, _receivedMessage, _pipeStream);
			_disposed = true;
		}
	}

	public void Start()
	{
		_pipeConnection.Start();
	}

	public bool IsConnected => _isConnected;

	public void AddConnected(EventHandler handler)
	{
		var handlers = _connectionEstablished;
		EventHandler original;
		do
		{
			original = handlers;
			var newHandlers = (EventHandler)Delegate.Combine(original, handler);
			handlers = Interlocked.CompareExchange(ref _connectionEstablished, newHandlers, original);
		}
		while (handlers != original);
	}

	public void RemoveConnected(EventHandler handler)
	{
		var handlers = _connectionEstablished;
		EventHandler original;
		do
		{
			original = handlers;
			var newHandlers = (EventHandler)Delegate.Remove(original, handler);
			handlers = Interlocked.CompareExchange(ref _connectionEstablished, newHandlers, original);
		}
		while (handlers != original);
	}

	public void AddDisconnected(EventHandler handler)
	{
		var handlers = _connectionReleased;
		EventHandler original;
		do
		{
			original = handlers;
			var newHandlers = (EventHandler)Delegate.Combine(original, handler);
			handlers = Interlocked.CompareExchange(ref _connectionReleased, newHandlers, original);
		}
		while (handlers != original);
	}

	public void RemoveDisconnected(EventHandler handler)
	{
		var handlers = _connectionReleased;
		EventHandler original;
		do
		{
			original = handlers;
			var newHandlers = (EventHandler)Delegate.Remove(original, handler);
			handlers = Interlocked.CompareExchange(ref _connectionReleased, newHandlers, original);
		}
		while (handlers != original);
	}

	public void Send(EventMessage message)
	{
		// Messages sent while no client is connected are dropped, not queued for later.
		if (IsConnected)
		{
			var answer = Serialize(message);
			EnqueueMessage(answer + "\n");
		}
	}

	private void PipeConnection()
	{
		if (!WaitForClient())
			return;
		_isConnected = true;
		DelegateHelper.RaiseEventAsync(this, _connectionEstablished);
		try
		{
			var readBuffer = new byte[4096];
			Task readWorker = null;
			Task writeWorker = null;
			using (var reader = new MemoryStream())
			{
				while (_pipeStream.IsConnected)
				{
					// A worker is recreated only after the previous one has completed, so at most
					// one read and one write are outstanding at a time.
					if (readWorker == null) readWorker = ReadMessages(readBuffer, reader);
					if (writeWorker == null) writeWorker = WriteMessages();
					var taskIndex = Task.WaitAny(new Task[] { readWorker, writeWorker }, _cancellationTokenSource.Token);
					_cancellationTokenSource.Token.ThrowIfCancellationRequested();
					switch (taskIndex)
					{
						case 0:
							// GetResult rethrows any exception from the finished task, which ends
							// the session through the catch blocks below.
							readWorker.GetAwaiter().GetResult();
							readWorker = null;
							break;
						case 1:
							writeWorker.GetAwaiter().GetResult();
							writeWorker = null;
							break;
					}
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			if (ex is System.IO.IOException && ex.HResult == -2147024664) // The pipe is being closed.
				_tw.Information(Resources.TheCommunicationToTheClientHasBeenTerminated);
			else
				_tw.Warning(ex, Resources.TheCommunicationToTheClientHasBeenTerminated0);
		}
		finally
		{
			try
			{
				_pipeStream.Disconnect();
			}
			catch (ObjectDisposedException) { }
			_isConnected = false;
			DelegateHelper.RaiseEventAsync(this, _connectionReleased);
		}
	}

	private bool WaitForClient()
	{
		var waitingForConnection = new AutoResetEvent(false);
		try
		{
			_pipeStream.BeginWaitForConnection(ar =>
			{
				try
				{
					_pipeStream.EndWaitForConnection(ar);
				}
				catch (ObjectDisposedException)
				{
				}
				catch (Exception ex)
				{
					_tw.Warning(ex, Resources.UnableToEstablishTheCommunicationToTheClient);
				}

				try
				{
					// The callback also runs when the stream is disposed during shutdown, so the
					// event is set only while the server is still alive.
					if (!_disposed)
						waitingForConnection.Set();
				}
				catch (ObjectDisposedException)
				{
				}
			}, null);

			// Index 0 means the connection callback fired, and 1 means cancellation.
			var taskIndex = WaitHandle.WaitAny(new WaitHandle[] { waitingForConnection, _cancellationTokenSource.Token.WaitHandle });
			if (taskIndex == 0)
			{
				// The callback also fires when the connection attempt failed, and that case is
				// reported as a disconnect.
				if (!_pipeStream.IsConnected)
				{
					DelegateHelper.RaiseEventAsync(this, _connectionReleased);
					return false;
				}
				return true;
			}
			return false;
		}
		finally
		{
			waitingForConnection?.Dispose();
		}
	}

	private async Task ReadMessages(byte[] buffer, MemoryStream reader)
	{
		// The MemoryStream is shared across reads and emptied here, so each call builds exactly
		// one message.
		reader.SetLength(0);
		while (true)
		{
			var read = await _pipeStream.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource.Token);
			reader.Write(buffer, 0, read);
			// In message mode, a message longer than the 4096-byte buffer arrives over several
			// reads; they are appended until the pipe reports the message complete.
			if (_pipeStream.IsMessageComplete || !_pipeStream.IsConnected)
				break;
		}
		_cancellationTokenSource.Token.ThrowIfCancellationRequested();

		reader.Position = 0;
		// GetBuffer avoids a copy, and the explicit length keeps unused capacity out of the
		// decoded string.
		var resultJson = _codepage.GetString(reader.GetBuffer(), 0, (int)reader.Length);
		if (_pipeStream.IsConnected && !string.IsNullOrEmpty(resultJson))
		{
			// The handler runs on the thread pool, so the pipe loop is not blocked while a request
			// is processed.
			var answer = await Task.Run(() => ReadPayload(resultJson), _cancellationTokenSource.Token);
			_cancellationTokenSource.Token.ThrowIfCancellationRequested();
			EnqueueMessage(answer + "\n");
		}
	}

	private string ReadPayload(string resultJson)
	{
		CallbackArgs request = null;
		try
		{
			request = JsonConvert.DeserializeObject<CallbackArgs>(resultJson);
		}
		catch (JsonException ex)
		{
			_tw.Warning(Resources.PipeExceptionOnDeserialize, ex.Message, resultJson);
			return Serialize(ApiResponse.Exception(Resources.PipeExceptionOnDeserializeResponse, ex.Message));
		}

		// The checks run in a fixed order: unparsable JSON, then a missing Action, then exclusive
		// mode, and only then the handler. Each failure becomes an error response instead of an
		// exception.
		if (request == null || string.IsNullOrEmpty(request.Action))
			return Serialize(ApiResponse.Exception(Resources.PipeExceptionNoActionFieldFound));

		if (_activeExclusive)
			return Serialize(ApiResponse.Exception((_conflictMessage ?? Resources.PipeExceptionServerIsBusy) + EncryptedResourceLoader.GetString(382317328)));

		ApiResponse result;
		try
		{
			result = _handler.CreateProcessor(request);
		}
		catch (AggregateException ex)
		{
			_tw.Warning(ex, Resources.PipeExceptionErrorInAction);
			// Only ApplicationException messages reach the client, joined with bullet separators.
			// The pointer to the logs is added only when at least one such message exists.
			var validExceptions = ex.InnerExceptions.OfType<ApplicationException>();
			result = ApiResponse.Exception(Resources.PipeExceptionMultipleErrors,
				String.Join("\n• ", validExceptions.Select(s => s.Message)),
				validExceptions.Any() ? Resources.PipeExceptionSeeTheLogsForDetails : null);
		}
		catch (ApplicationException ex)
		{
			_tw.Warning(ex);
			result = ApiResponse.Exception(ex.Message);
		}
		catch (Exception ex)
		{
			_tw.Warning(ex, Resources.PipeExceptionErrorInAction);
			result = ApiResponse.Exception(Resources.PipeExceptionErrorInAction);
		}
		return Serialize(result);
	}

	private void EnqueueMessage(string answer)
	{
		_writeQueue.Enqueue(answer);
		_receivedMessage.Set();
	}

	private async Task WriteMessages()
	{
		// An AutoResetEvent merges several Set calls into one wake-up, so the loop below drains
		// every queued item instead of one per signal.
		await _receivedMessage.WaitOneAsync();
		_cancellationTokenSource.Token.ThrowIfCancellationRequested();

		// If the client disconnects, the remaining items stay queued.
		while (_pipeStream.IsConnected && _writeQueue.TryDequeue(out var item))
		{
			var buffer = _codepage.GetBytes(item);
			await _pipeStream.WriteAsync(buffer, 0, buffer.Length);
			await _pipeStream.FlushAsync();
			_cancellationTokenSource.Token.ThrowIfCancellationRequested();
		}
	}

	/// <summary>
	/// Compact output with null properties omitted keeps each reply on one line before the newline
	/// terminator is added.
	/// </summary>
	private static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings
	{
		Formatting = Formatting.None,
		NullValueHandling = NullValueHandling.Ignore
	};

	private static string Serialize(object obj)
	{
		return JsonConvert.SerializeObject(obj, serializerSettings);
	}
}
