/*
 * Runs a frame evaluation on a worker thread while reporting progress and allowing cancellation.
 * EvaluateAsync may first ask the user to confirm. It then resets the counters, attaches itself to
 * the dialog service as a progress reporter and runs Evaluate through Task.Run. Each rendered
 * frame posts a counter update to the synchronization context captured in the constructor, which
 * moves Progress and raises ProgressChanged. A refused confirmation, a cancellation or an error
 * each yields null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using cytaRia;
using cymeRo.ViewModel;
using zensaNix;

internal sealed class EvaluationViewModel2 : zensaNix.ViewModelBase, IDisposable, IProgressReporter
{
    private static readonly TimeSpan ConfirmationDuration = TimeSpan.FromSeconds(5.0);
    private static readonly TraceWriter Tracer = new(typeof(EvaluationViewModel2));
    private static readonly ModelViewMapper Mapper = new ModelViewMapper();
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    private readonly SynchronizationContext synchronizationContext;
    private int totalFrames;
    private int processedFrames;
    private readonly DelegateCommand cancelCommand;
    private double progress;
    private bool isEvaluating;

    public EvaluationViewModel2()
    {
        // Captured on the constructing thread so frame callbacks can send their progress updates
        // back to it.
        synchronizationContext = SynchronizationContext.Current;
        cancelCommand = new DelegateCommand(delegate()
        {
            cancellation.Cancel();
        });
    }

    public void Dispose()
    {
        cancellation.Dispose();
    }

    public ICommand CancelCommand => cancelCommand;

    public double Progress
    {
        get
        {
            return progress;
        }
        private set
        {
            // The event fires only when SetPropertyValue returns true.
            if (SetPropertyValue(value, ref progress, "Progress"))
            {
                this.ProgressChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    double? IProgressReporter.Progress => Progress;

    public event EventHandler? ProgressChanged;

    public bool IsEvaluating
    {
        get
        {
            return isEvaluating;
        }
        private set
        {
            SetPropertyValue(value, ref isEvaluating, "IsEvaluating");
        }
    }

    public async Task<IReadOnlyList<PixelBufferPair>?> EvaluateAsync(FramePlayer player, IReadOnlyList<UndistortedFrameSource> sources, FrameRange range)
    {
        IDialogService service = ServiceLocator.GetService<IDialogService>();
        if (service != null)
        {
            bool proceed = true;
            // Long or whole-clip ranges need confirmation: at 30 frames per second, 300 frames
            // give 10 seconds, over the 5-second limit. Shorter ranges under 30 frames, such as 20
            // frames, get a warning instead.
            if (range.FrameCount / player.FramesPerSecond > ConfirmationDuration.TotalSeconds || range.FrameCount == player.FrameCount)
            {
                proceed = service.FileEquals(LocalizedStrings3.LocalizedText003(), LocalizedStrings3.LocalizedText004());
            }
            else if (range.FrameCount < 30)
            {
                string message = string.Format(LocalizedStrings3.LocalizedText005(), 30);
                proceed = service.FileEquals(LocalizedStrings3.LocalizedText003(), message);
            }
            if (!proceed)
            {
                return null;
            }
        }
        totalFrames = range.FrameCount;
        processedFrames = 0;
        Progress = 0.0;
        service?.AttachProgress(this);
        IsEvaluating = true;
        try
        {
            IReadOnlyList<PixelBufferPair> result;
            // The token source is disposed when this block ends, after the worker has finished.
            using (cancellation)
            {
                result = await Task.Run(() => Evaluate(player, sources, range), cancellation.Token);
                // A result produced after cancellation is discarded.
                if (cancellation.IsCancellationRequested)
                {
                    return null;
                }
            }
            Progress = 1.0;
            return result;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception e)
        {
            Tracer.Warning(e, "Error evaluating markers.");
            ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText003(), EncryptedResourceLoader.GetString(382307308));
            return null;
        }
        finally
        {
            // Reached on every path out of the try block, so the busy flag clears and the reporter
            // detaches even after an error or cancellation.
            IsEvaluating = false;
            service?.DetachProgress(this);
        }
    }

    private IReadOnlyList<PixelBufferPair> Evaluate(FramePlayer player, IReadOnlyList<UndistortedFrameSource> sources, FrameRange range)
    {
        // A new sequencer for each run, with the frame callback attached before Render starts.
        FrameSequencer sequencer = new FrameSequencer(Mapper);
        sequencer.AddFrameRendered(OnFrameRendered);
        return sequencer.Render(player, sources, range, cancellation.Token);
    }

    private void OnFrameRendered(object sender, EventArgs e)
    {
        cymeRo.ViewModel.ViewModelHelper.PostOrCall(synchronizationContext, delegate
        {
            processedFrames++;
            // Runs through the captured context; for example, 50 of 200 frames gives 0.25.
            Progress = processedFrames / (double)totalFrames;
        });
    }
}
