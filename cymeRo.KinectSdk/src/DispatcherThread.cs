/*
 * Runs a Dispatcher message loop on its own background thread so that actions can be sent to one
 * dedicated thread. The constructor starts the thread and blocks until that thread has created its
 * dispatcher. Invoke and BeginInvoke then pass actions to that dispatcher. Dispose clears the
 * shared fields under the lock, shuts the dispatcher down and joins the thread. After that, Invoke
 * and BeginInvoke throw ObjectDisposedException and IsDisposed returns true.
 */
using cytaRia;
using System;
using System.Threading;
using System.Windows.Threading;

namespace cymeRo.KinectSdk {
  internal class DispatcherThread : IDisposable {
    private const string ObjName = "Dispatcher thread for Kinect SDK sensors";
    private readonly TraceWriter trace;
    private readonly object syncRoot = new object();
    private Thread thread;
    private Dispatcher dispatcher;
    private ManualResetEvent dispatcherCreatedSignal = new ManualResetEvent(false);
    public DispatcherThread() {
      trace = new TraceWriter(typeof(DispatcherThread));
      trace.Information("Dispatcher loop thread starting");
      thread = new Thread(ThreadLoop) {
        IsBackground = true,
        Name = ObjName,
      };
      thread.Start();
      trace.Information("Dispatcher loop thread started");
      trace.Information("Wait for dispatcher creation..");
      // Blocks until ThreadLoop has stored the dispatcher, so a call to Invoke right after
      // construction finds it non-null.
      dispatcherCreatedSignal.WaitOne();
      trace.Information("Wait for dispatcher creation - DONE");
    }
    public void Dispose() {
      Dispatcher dispatcher;
      Thread thread;
      // Taking the fields out and nulling them under the lock means a second Dispose finds nulls
      // and only traces.
      lock (syncRoot) {
        trace.Information("Disposing");
        dispatcher = this.dispatcher;
        this.dispatcher = null;
        thread = this.thread;
        this.thread = null;
      }
      if(dispatcher != null) {
        trace.Information("dispatcher.InvokeShutdown()...");
        // Shutting down makes Dispatcher.Run return in ThreadLoop, which lets the Join below
        // finish.
        dispatcher.InvokeShutdown();
        trace.Information("dispatcher.InvokeShutdown() - DONE");
      }
      if(thread != null) {
        if(thread.ThreadState != ThreadState.Unstarted) {
          trace.Information("thread.Join()...");
          thread.Join();
          trace.Information("thread.Join() - DONE");
        }
      }
      trace.Information("Disposed");
    }
    public bool IsDisposed {
      get {
        lock (syncRoot) {
          return dispatcher == null;
        }
      }
    }
    public void Invoke(Action action) {
      Dispatcher dispatcher;
      lock (syncRoot) {
        dispatcher = this.dispatcher;
        if (dispatcher == null) {
          trace.Warning("Dispatcher has been disposed. Can't invoke action");
          throw new ObjectDisposedException(ObjName);
        }
      }
      // Runs outside the lock, so syncRoot is not held while the action executes on the dispatcher
      // thread.
      dispatcher.Invoke(action);
    }
    public void BeginInvoke(Action action) {
      Dispatcher dispatcher;
      lock (syncRoot) {
        dispatcher = this.dispatcher;
        if (dispatcher == null) {
          trace.Warning("Dispatcher has been disposed. Can't invoke action");
          throw new ObjectDisposedException(ObjName);
        }
      }
      dispatcher.BeginInvoke(action);
    }
    private void ThreadLoop() {
      trace.Information("Loop begin");
      lock (syncRoot) {
        trace.Information("Dispatcher creation");
        // CurrentDispatcher creates a dispatcher bound to this new thread, and Run below serves
        // it.
        dispatcher = Dispatcher.CurrentDispatcher;
        trace.Information("Dispatcher created");
        dispatcherCreatedSignal.Set();
      }
      Dispatcher.Run();
      trace.Information("Loop end");
    }
  }
}
