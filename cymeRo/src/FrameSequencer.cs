/*
 * Replays a frame range on a FramePlayer and sends each item's frames to an extra view created by
 * ModelViewMapper, then returns each view's background image. Render stops playback and saves
 * every item's current sink before installing forwarding sinks. It steps FrameIndex through the
 * range and raises the progress event after each frame. In finally it restores the saved sinks and
 * re-renders the current frame. Subscribers are added and removed through AddFrameRendered and
 * RemoveFrameRendered.
 */
using cymeRo.Base.VideoSource;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

internal sealed class FrameSequencer
{
    private readonly ModelViewMapper parentVm;

    public FrameSequencer(ModelViewMapper parentVm)
    {
        this.parentVm = parentVm;
    }


    private event EventHandler progress;
    /// <summary>
    /// Lock-free add: the handler is combined with the current delegate, and CompareExchange
    /// retries until no other thread changed the field in between, so concurrent adds are not lost.
    /// </summary>
    public void AddFrameRendered(EventHandler callback) { EventHandler eventHandler = progress; EventHandler previous; do { previous = eventHandler; EventHandler eventHandler2 = (EventHandler)Delegate.Combine(previous, callback); eventHandler = Interlocked.CompareExchange(ref progress, eventHandler2, previous); } while (eventHandler != previous); }
    /// <summary>
    /// Lock-free removal using the same compare-and-retry loop as AddFrameRendered.
    /// </summary>
    public void RemoveFrameRendered(EventHandler callback) { EventHandler eventHandler = progress; EventHandler previous; do { previous = eventHandler; EventHandler eventHandler2 = (EventHandler)Delegate.Remove(previous, callback); eventHandler = Interlocked.CompareExchange(ref progress, eventHandler2, previous); } while (eventHandler != previous); }


    public IReadOnlyList<PixelBufferPair> Render(FramePlayer recordingSource, IReadOnlyCollection<UndistortedFrameSource> dataItems, FrameRange processingRange, CancellationToken ct)
    {
        recordingSource.Stop();

        // The original sinks are captured before SetupProcessingItem replaces them, so finally can
        // put them back even if setup throws or the run is cancelled.
        var activeSinks = dataItems.Select(item => item.GetActiveSink()).ToList();
        // One view per data item, in the same order; the Zip calls below pair items with views and
        // sinks by position.
        var processingRenderers = dataItems.Select(parentVm.CreateView).ToList();

        try
        {
            foreach (var (item, renderer) in dataItems.Zip(processingRenderers, (s, r) => (s, r)))
            {
                SetupProcessingItem(item, renderer);
            }

            // The range is inclusive at both ends, e.g. start 10 and end 12 step through three
            // frames.
            for (int frame = processingRange.GetStart(); frame <= processingRange.GetEnd(); frame++)
            {
                // Cancellation is checked before each frame; the OperationCanceledException passes
                // through finally, which restores the sinks, and no images are returned.
                ct.ThrowIfCancellationRequested();
                recordingSource.FrameIndex = frame;
                progress?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            foreach (var (item, sink) in dataItems.Zip(activeSinks, (s, k) => (s, k)))
            {
                item.SetActiveSink(sink);
            }

            // Runs after the original sinks are back, so the frame where the index stopped is
            // rendered through them.
            recordingSource.RenderFrame(recordingSource.FrameIndex);
        }
        // The images come out in the same order as dataItems.
        return processingRenderers.Select(renderer => renderer.GetBackgroundImage()).ToArray();
        
    }

    /// <summary>
    /// The new sink always feeds the renderer through FrameForwarder. An existing depth sink is
    /// kept alongside it through DualForwarder. A bitmap sink is first wrapped in
    /// FrameRotationHandler with a pipeline built for the channel's format. If neither applies,
    /// only the forwarder is installed.
    /// </summary>
    private static void SetupProcessingItem(DeviceSource item, IFrameProvider renderer)
    {
        IDepthFrameSink forwarder = new FrameForwarder(renderer);
        IDepthFrameSink existingRenderer = null;
        // The depth check comes first, so a sink that implements both interfaces is treated as a
        // depth sink.
        if (item.GetActiveSink() is IDepthFrameSink depthSink) existingRenderer = depthSink;
        else if (item.GetActiveSink() is IBitmapSink bitmapSink)
        {
            RenderChannelDescriptor descriptor = VideoFormatMapper.CreateChannelDescriptor(item);
            IImageSource pipeline = VideoFormatHandler.ForFormat(descriptor.Channel.Format).CreatePipeline(descriptor.Channel, item.GetBitmapFormat());
            existingRenderer = new FrameRotationHandler(bitmapSink, pipeline);
        }
        
        IDepthFrameSink newRenderer = existingRenderer != null ? new DualForwarder(forwarder, existingRenderer) : forwarder;
        item.SetActiveSink(newRenderer);
        
    }
}
