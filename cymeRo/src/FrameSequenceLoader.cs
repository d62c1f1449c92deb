/*
 * Reads a recorded frame file and turns each color stream's luminance over time into a pulse
 * detection result. The constructor opens the file and wraps it in a FrameReader and a
 * ColorStreamReader. LoadAnimations walks every frame, feeds each stream's data to its own
 * LuminanceAnalyzer and raises progress once per frame. It then runs PeriodicPulseDetector on each
 * stream with the recording's frame rate, and the reader is disposed at the end of the loop,
 * cancelled or not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

internal sealed class FrameSequenceLoader
{
    private EventHandler progressChanged;
    private FrameReader reader;
    private ColorStreamReader streamReader;
    private readonly string path;

    public FrameSequenceLoader(string path)
    {
        this.path = path;
        var stream = File.OpenRead(path);
        reader = new FrameReader(stream, true);
        var factory = new ImagingFactory();
        streamReader = new ColorStreamReader(reader, factory);
    }

    public void AddProgressHandler(EventHandler handler)
    {
        EventHandler nextHandler;
        EventHandler currentHandler = progressChanged;
        // Lock-free subscribe: CompareExchange swaps in the combined delegate only if the field
        // still holds the value read; if another thread changed it meanwhile, the loop retries
        // with that newer value, so no concurrent add or remove is lost.
        do
        {
            nextHandler = currentHandler;
            EventHandler desiredHandler = (EventHandler)Delegate.Combine(nextHandler, handler);
            currentHandler = Interlocked.CompareExchange(ref progressChanged, desiredHandler, nextHandler);
        } while (currentHandler != nextHandler);
    }

    public void RemoveProgressHandler(EventHandler handler)
    {
        EventHandler nextHandler;
        EventHandler currentHandler = progressChanged;
        do
        {
            nextHandler = currentHandler;
            EventHandler desiredHandler = (EventHandler)Delegate.Remove(nextHandler, handler);
            currentHandler = Interlocked.CompareExchange(ref progressChanged, desiredHandler, nextHandler);
        } while (currentHandler != nextHandler);
    }

    public int CountAnimations()
    {
        return streamReader.GetStreamCount();
    }

    public int FrameCount => reader.FrameCount;

    public IReadOnlyList<FlashDetector> LoadAnimations(CancellationToken token)
    {
        var analyzers = Enumerable.ToList(Enumerable.Select(Enumerable.Range(0, streamReader.GetStreamCount()), q => CreateAnalyzer(q)));
        reader.IsFrameAvailable(0);
        // Null at first; ReadFrame takes it by ref and can fill or replace it, and one buffer is
        // reused for every stream and frame.
        byte[] frameData = null;
        for (var ii = 0; ii < reader.FrameCount; ii++)
        {
            // Checked once per frame, before any stream is read; a cancelled load returns null
            // rather than partial results.
            if (token.IsCancellationRequested)
                break;
            for (var jj = 0; jj < streamReader.GetStreamCount(); jj++)
            {
                streamReader.ReadFrame(jj, ref frameData);
                analyzers[jj].Feed(frameData);
            }

            progressChanged?.Invoke(this, EventArgs.Empty);
            reader.IsOpen();
        }
        reader.Dispose();

        if (token.IsCancellationRequested)
            return null;

        var detectors = new List<FlashDetector>();
        for (var ii = 0; ii < streamReader.GetStreamCount(); ii++)
        {
            var detector = PeriodicPulseDetector.DetectPulses(analyzers[ii].GetLuminance(), reader.GetRecordingInfo().FramesPerSecond);
            detectors.Add(detector);
        }
        return detectors;
    }

    private LuminanceAnalyzer CreateAnalyzer(int streamIndex)
    {
        // Each analyzer covers frames 0 through FrameCount - 1, e.g. 0 to 299 for 300 frames, with
        // that stream's own size and format.
        return new LuminanceAnalyzer(0, reader.FrameCount - 1, streamReader.GetStreamHeight(streamIndex), streamReader.GetStreamWidth(streamIndex), streamReader.GetStreamFormat(streamIndex));
    }
}
