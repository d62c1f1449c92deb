/*
 * Keeps a growing set of PipeServer listeners and forwards renderer frames to the connected ones.
 * The constructor subscribes to the renderer and starts the first server, and each time a server
 * connects ProcessNextDocument starts another, so an idle listener usually waits, up to
 * maxAttemptsCount servers. A disconnect removes and disposes that server, and starts a new one
 * only if every remaining server is connected. All list access goes through elementsLocker, while
 * Start, Send and Dispose run outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

internal sealed class ConnectionPool : IDisposable
{
    private readonly string destinationDirectoryPath;
    private readonly Func<IProcessorFactory> resultProducer;
    private readonly IFrameNotifier renderer;
    /// <summary>
    /// Cap on the number of servers held at once, compared by equality with the list count; the
    /// default int.MaxValue leaves it effectively unbounded.
    /// </summary>
    private readonly int maxAttemptsCount;

    private volatile bool disposed;
    private readonly object elementsLocker = new object();
    private readonly List<PipeServer> documentsPostProcessors = new List<PipeServer>();
    private readonly bool suppressRender;
    private readonly string exporter;

    public ConnectionPool(
        string destinationDirectoryPath,
        Func<IProcessorFactory> resultProducer,
        bool suppressRender,
        string exporter,
        IFrameNotifier renderer = null,
        int maxAttempsCount = int.MaxValue)
    {
        this.destinationDirectoryPath = destinationDirectoryPath;
        this.resultProducer = resultProducer;
        this.renderer = renderer;
        this.maxAttemptsCount = maxAttempsCount;
        this.suppressRender = suppressRender;
        this.exporter = exporter;

        if (renderer != null)
            renderer.AddFrameHandler(RendererDocumentProcessing);

        ProcessNextDocument();
    }

    public void Dispose()
    {
        PipeServer[] postProcessors;
        lock (elementsLocker)
        {
            disposed = true;
            if (renderer != null)
                renderer.RemoveFrameHandler(RendererDocumentProcessing);
            postProcessors = documentsPostProcessors.ToArray();
        }
        Parallel.ForEach(postProcessors, DestroyPostProcessor);
    }

    private void ProcessNextDocument()
    {
        PipeServer postProcessor;
        lock (elementsLocker)
        {
            if (disposed)
                return;
            // Stops once the list holds exactly maxAttemptsCount servers; with a cap of 2 and two
            // servers held, a new connection starts nothing.
            if (maxAttemptsCount == documentsPostProcessors.Count)
                return;

            var processorFactory = resultProducer();
            if (processorFactory == null)
                throw new InvalidOperationException("compoundResult is null");

            postProcessor = new PipeServer(destinationDirectoryPath, processorFactory, suppressRender, exporter);
            postProcessor.AddConnected(PostProcessorConnected);
            postProcessor.AddDisconnected(PostProcessorDisconnected);
            documentsPostProcessors.Add(postProcessor);
        }

        // Start runs after the server is registered in the list, so its events already find it
        // there.
        postProcessor.Start();
    }

    private void PostProcessorConnected(object sender, EventArgs e)
    {
        ProcessNextDocument();
    }

    private void PostProcessorDisconnected(object sender, EventArgs e)
    {
        RemovePostProcessor((PipeServer)sender);
        bool needRepeat;
        lock (elementsLocker)
        {
            // All is true on an empty list, so losing the last server starts a fresh one; if any
            // server is still waiting unconnected, none is added. Example: cap 3, A connected and
            // B waiting; A drops, B is not connected, so nothing starts.
            needRepeat = Enumerable.All(documentsPostProcessors, q => q.IsConnected) && documentsPostProcessors.Count < maxAttemptsCount;
        }
        if (needRepeat)
            ProcessNextDocument();
    }

    private void RendererDocumentProcessing(object sender, ContextEventArgs e)
    {
        PipeServer[] postProcessors;
        lock (elementsLocker)
        {
            if (disposed)
                return;
            postProcessors = documentsPostProcessors.Where(q => q.IsConnected).ToArray();
        }
        // Sends to a snapshot of the connected servers in parallel, calling GetContext once per
        // server.
        Parallel.ForEach(postProcessors, q => { q.Send(e.GetContext()); });
    }

    private void RemovePostProcessor(PipeServer postProcessor)
    {
        lock (elementsLocker)
        {
            // Handlers are detached before Dispose, so the pool no longer reacts to this server's
            // events.
            postProcessor.RemoveConnected(PostProcessorConnected);
            postProcessor.RemoveDisconnected(PostProcessorDisconnected);
            documentsPostProcessors.Remove(postProcessor);
        }
        postProcessor.Dispose();
    }

    private void DestroyPostProcessor(PipeServer postProcessor)
    {
        RemovePostProcessor(postProcessor);
    }
}
