/*
 * Downloads a file from a remote service in portions on a background thread and writes them to a
 * stream the caller supplies. StartTransfer records the path, builds a channel and opens a server
 * session through EnsureConnected, then starts ReceiveProc. ReceiveProc requests successive
 * portions by byte offset until it reaches the size the server reported on open, and each
 * asynchronous write overlaps the next request. Progress and completion are raised asynchronously
 * to handlers added through the listener methods. Dispose cancels and joins the thread, closes the
 * session and channel, and disposes the stream; mLockObject serialises start and teardown.
 */
using cytaRia;
using cymeRo.Communication;
using cymeRo.Communication.Distributed.FileTransfer;
using System;
using System.Net;
using System.ServiceModel;
using System.Threading;

sealed class FileTransferClient : IDisposable
{
    public FileTransferClient(IPEndPoint endPoint, string hostName = null)
    {
        mServerEndPoint = endPoint;
        // When no host name is given, the address text is used instead. The class uses this name
        // only in the error message for an empty portion.
        mServerName = hostName ?? endPoint.Address.ToString();
    }

    static readonly TraceWriter tw = new TraceWriter("FileTransfer.Protocol.FileTransferClient");

    /// <summary>
    /// The receive thread is stopped first, so it no longer touches the proxy, session or stream
    /// that the following steps release.
    /// </summary>
    public void Dispose()
    {
        tw.Information("Dispose");
        lock (mLockObject)
        {
            if (mCurrentReceiveThread != null)
            {
                if (!ThreadHelper.HasFinished(mCurrentReceiveThread))
                {
                    // Signals the loop to stop at its next cancellation check, then waits up to
                    // 1000 ms before forcing the thread down.
                    mCancellationEvent.Set();
                    ThreadHelper.JoinOrAbort(mCurrentReceiveThread, 1000);

                    // An aborted thread never reaches the end of ReceiveProc, so the finish event
                    // is raised here with a cancellation error.
                    if (ThreadHelper.IsAborted(mCurrentReceiveThread))
                    {
                        tw.Warning("Finishing FileReceiverThread #{0} due to forced stop", mCurrentReceiveThread.ManagedThreadId);

                        DelegateHelper.RaiseEventAsync(
                            this,
                            FileReceiveFinished,
                            new CaptureErrorEventArgs(new OperationCanceledException()));
                    }
                }

                mCurrentReceiveThread = null;
            }

            // The server session is closed before the channel is torn down. A refusal or exception
            // is only logged, so disposal always continues.
            if (mProtocolSessionId != Guid.Empty)
            {
                if (mProtocol != null)
                {
                    try
                    {
                        if (!mProtocol.Close(mProtocolSessionId))
                        {
                            tw.Warning("Server claims to be unable to close session '{0}'", mProtocolSessionId);
                        }
                    }
                    catch (Exception ex)
                    {
                        tw.Warning(ex);
                    }
                }

                mProtocolSessionId = Guid.Empty;
            }

            if (mOutputStream != null)
            {
                mOutputStream.Dispose();
                mOutputStream = null;
            }

            DeleteProtocol();

            mCurrentInputPath = null;
            mCurrentInputSize = 0;
        }

        tw.Information("Dispose - Leave");
    }

    /// <summary>
    /// Falls back to Abort when a graceful Close throws. It then clears the proxy so the next
    /// EnsureConnected builds a new channel. The session id is kept.
    /// </summary>
    void DeleteProtocol()
    {
        if (mProtocol != null)
        {
            try
            {
                (mProtocol as ICommunicationObject).Close();
            }
            catch (Exception ex5)
            {
                (mProtocol as ICommunicationObject).Abort();
                tw.Warning(ex5);
            }

            mProtocol = null;
        }
    }

    /// <summary>
    /// Connect to the server.
    /// </summary>
    /// <returns><c>true</c> if a new connection has been opened, <c>false</c> otherwise.</returns>
    private bool EnsureConnected()
    {
        // With a proxy already in place nothing is opened and false is returned. Only a newly
        // built channel whose open or reopen succeeds yields true.
        if (mProtocol != null)
        {
            return false;
        }

        try
        {
            var binding = TransportSettings.CreateBinding();

            var uri = TransportSettings.FormatEndpoint(mServerEndPoint);
            var factory = new ChannelFactory<IFileTransferService>(binding);

            var proxy = factory.CreateChannel(new EndpointAddress(uri));
            mProtocol = proxy;
            (mProtocol as IClientChannel).OperationTimeout = TransportSettings.ConnectTimeout;
        }
        catch (ThreadAbortException)
        {
            throw;
        }
        catch (Exception ex1)
        {
            tw.Error(ex1);
            return false;
        }

        try
        {
            // Without a session, Open starts one for mCurrentInputPath and returns the file size
            // that bounds ReceiveProc. When ReceiveDataPortion has recreated the channel, the id
            // is still set, so Reopen resumes the same session.
            if (mProtocolSessionId == Guid.Empty)
            {
                if (!mProtocol.Open(mCurrentInputPath, out mProtocolSessionId, out mCurrentInputSize))
                {
                    tw.Warning("Server claims to fail to open input");
                    // A failed open or reopen drops the new proxy so that a later attempt starts
                    // from a fresh channel.
                    DeleteProtocol();
                    return false;
                }
            }
            else if (!mProtocol.Reopen(mProtocolSessionId))
            {
                tw.Warning("Server claims to be unable to reopen input");
                DeleteProtocol();
                return false;
            }
        }
        catch (ThreadAbortException)
        {
            throw;
        }
        catch (Exception ex3)
        {
            tw.Error(ex3);
            DeleteProtocol();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Start receiving the file from the server.
    /// </summary>
    /// <param name="serverPath">The server file path.</param>
    /// <param name="outputStream">The stream to receive to.</param>
    /// <returns><c>true</c> if server has accepted the operation, <c>false</c> (without exception) otherwise.</returns>
    public bool StartTransfer(string serverPath, System.IO.Stream outputStream)
    {
        lock (mLockObject)
        {
            if (mCurrentReceiveThread != null)
            {
                // mCurrentReceiveThread is cleared only in Dispose, so this also throws after an
                // earlier transfer has finished.
                throw new InvalidOperationException("Another file is being received");
            }

            mCurrentInputPath = serverPath;

            if (!EnsureConnected())
            {
                mCurrentInputPath = null;
                return false;
            }

            mOutputStream = outputStream;

            mCurrentReceiveThread = new Thread(ReceiveProc)
            {
                IsBackground = true,
                Name = "Receive File Thread",
                Priority = ThreadPriority.Normal,
            };

            // Resetting before Start ensures a cancellation signal left from an earlier run cannot
            // stop the new thread at its first check.
            mCancellationEvent.Reset();
            mCurrentReceiveThread.Start();

            return true;
        }
    }

    /// <summary>
    /// Adds a handler raised every time when file data is received.
    /// </summary>
    public void AddProgressListener(EventHandler<TimestampRangeEventArgs> value)
    {
        // Lock-free subscribe. The combined delegate is stored only if the field still holds the
        // value it was built from; otherwise the loop retries with the newer value.
        EventHandler<TimestampRangeEventArgs> eventHandler = FileReceiveProgress;
        EventHandler<TimestampRangeEventArgs> eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler<TimestampRangeEventArgs> value2 = (EventHandler<TimestampRangeEventArgs>)Delegate.Combine(eventHandler2, value);
            eventHandler = System.Threading.Interlocked.CompareExchange(ref FileReceiveProgress, value2, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    /// <summary>
    /// Same compare-and-swap retry, removing instead of combining.
    /// </summary>
    public void RemoveProgressListener(EventHandler<TimestampRangeEventArgs> value)
    {
        EventHandler<TimestampRangeEventArgs> eventHandler = FileReceiveProgress;
        EventHandler<TimestampRangeEventArgs> eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler<TimestampRangeEventArgs> value2 = (EventHandler<TimestampRangeEventArgs>)Delegate.Remove(eventHandler2, value);
            eventHandler = System.Threading.Interlocked.CompareExchange(ref FileReceiveProgress, value2, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    /// <summary>
    /// Adds a handler raised when file receive has been finished for any reasons.
    /// </summary>
    public void AddCompletedListener(EventHandler<CaptureErrorEventArgs> value)
    {
        // Same retry pattern for the completion handlers.
        EventHandler<CaptureErrorEventArgs> eventHandler = FileReceiveFinished;
        EventHandler<CaptureErrorEventArgs> eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler<CaptureErrorEventArgs> value2 = (EventHandler<CaptureErrorEventArgs>)Delegate.Combine(eventHandler2, value);
            eventHandler = System.Threading.Interlocked.CompareExchange(ref FileReceiveFinished, value2, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    public void RemoveCompletedListener(EventHandler<CaptureErrorEventArgs> value)
    {
        EventHandler<CaptureErrorEventArgs> eventHandler = FileReceiveFinished;
        EventHandler<CaptureErrorEventArgs> eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler<CaptureErrorEventArgs> value2 = (EventHandler<CaptureErrorEventArgs>)Delegate.Remove(eventHandler2, value);
            eventHandler = System.Threading.Interlocked.CompareExchange(ref FileReceiveFinished, value2, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    private void ReceiveProc()
    {
        tw.Information("Enter ReceiveProc");
        Exception error = null;
        // progress is both the offset sent to the server and the byte count queued for writing.
        // For example, if a 10000-byte file arrives as portions of 4096, 4096 and 1808 bytes, the
        // offsets are 0, 4096 and 8192, and the loop ends at 10000. With size 0 the loop never
        // runs and the finish event carries no error.
        long progress = 0;

        IAsyncResult request = null;

        while (progress < mCurrentInputSize)
        {
            try
            {
                // Cancellation is checked before and after each blocking step, so Dispose can stop
                // the loop without waiting for another request or write.
                if (mCancellationEvent.WaitOne(TimeSpan.Zero))
                {
                    throw new OperationCanceledException();
                }

                var data = ReceiveDataPortion(progress);
                if (data == null)
                {
                    // A false reply from the server arrives here as null and ends the transfer as
                    // an error.
                    throw new ApplicationException("mProtocol returned empty data" + mServerName);
                }

                if (mCancellationEvent.WaitOne(TimeSpan.Zero))
                {
                    throw new OperationCanceledException();
                }

                // At most one write is pending. The previous write is completed only after the
                // next portion has arrived, so network and stream I/O overlap.
                if (request != null)
                {
                    mOutputStream.EndWrite(request);
                    request = null;
                }

                if (mCancellationEvent.WaitOne(TimeSpan.Zero))
                {
                    throw new OperationCanceledException();
                }

                request = mOutputStream.BeginWrite(data, 0, data.Length, null, null);

                progress += data.Length;
                DelegateHelper.RaiseEventAsync(
                    this,
                    FileReceiveProgress,
                    new TimestampRangeEventArgs(mCurrentInputSize, progress));
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, breaks the loop and is kept for the finish
                // event.
                tw.Warning(ex);
                error = ex;

                break;
            }
        }

        // The last pending write is completed even after an error. Its own failure is reported
        // only when no earlier error was recorded.
        if (request != null)
        {
            try
            {
                mOutputStream.EndWrite(request);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex3)
            {
                tw.Warning(ex3);
                if (error == null)
                {
                    error = ex3;
                }
            }
        }

        // error stays null when the whole size was received and written.
        DelegateHelper.RaiseEventAsync(
            this,
            FileReceiveFinished,
            new CaptureErrorEventArgs(error));

        mCancellationEvent.Reset();
        tw.Information("Leave ReceiveProc");
    }

    /// <summary>
    /// Allows one retry. The first exception drops the channel, waits PollInterval and reconnects
    /// to the same session. A second exception, or a failed reconnect, is rethrown to ReceiveProc.
    /// A false reply yields null.
    /// </summary>
    private byte[] ReceiveDataPortion(long position)
    {
        byte[] dataPortion;
        int tryCount = 0;

        while (true)
        {
            try
            {
                if (!mProtocol.GetDataPortion(mProtocolSessionId, position, out dataPortion))
                {
                    dataPortion = null;
                }

                break;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                tw.Warning(ex);
                if (tryCount != 0)
                {
                    throw;
                }

                tw.Information("That may help: recreate channel");
                DeleteProtocol();
                Thread.Sleep(TransportSettings.PollInterval);

                if (!EnsureConnected())
                {
                    throw;
                }
            }

            tryCount++;
        }

        return dataPortion;
    }

    /// <summary>
    /// Represents a file server endpoint and data for making a proxy.
    /// </summary>
    private readonly IPEndPoint mServerEndPoint;

    /// <summary>
    /// Server host name.
    /// </summary>
    private readonly string mServerName;

    /// <summary>
    /// A protocol proxy.
    /// </summary>
    private IFileTransferService mProtocol;

    /// <summary>
    /// Main synchronization object.
    /// </summary>
    private readonly object mLockObject = new object();

    /// <summary>
    /// The cancellation event to cancel receiving file.
    /// </summary>
    private readonly ManualResetEvent mCancellationEvent = new ManualResetEvent(false);

    /// <summary>
    /// Current protocol session.
    /// </summary>
    private Guid mProtocolSessionId = Guid.Empty;

    /// <summary>
    /// Current file receiving thread.
    /// </summary>
    private Thread mCurrentReceiveThread;

    /// <summary>
    /// Current output stream.
    /// </summary>
    private System.IO.Stream mOutputStream;

    /// <summary>
    /// Current input path.
    /// </summary>
    private string mCurrentInputPath;

    /// <summary>
    /// Current input file size.
    /// </summary>
    private long mCurrentInputSize;

    /// <summary>
    /// Changed only through the Add/Remove methods. Each raise passes the delegate value current at
    /// that moment.
    /// </summary>
    private EventHandler<TimestampRangeEventArgs> FileReceiveProgress;

    private EventHandler<CaptureErrorEventArgs> FileReceiveFinished;
}
