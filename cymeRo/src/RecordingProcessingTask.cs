/*
 * Base for tasks that open a recording file, walk its frames on a background worker and report
 * progress. OnStart opens the file named by GetName, keeps its frame rate for the time estimate
 * and hands the source to ProcessFrame; if opening fails it sets ErrorMessage and stops. OnResume
 * starts a worker that calls HasNextFrame until it returns false or cancellation is requested, and
 * OnPause cancels that worker. Derived classes supply the frame stepping and Cleanup, which
 * Dispose calls.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using cytaRia;
using cymeRo.Core.Tasks;

abstract class RecordingProcessingTask : ProgressTaskBase, IDisposable
{
    private static TraceWriter traceSource = new TraceWriter(typeof(RecordingProcessingTask));
    private BackgroundWorker backgroundWorker;
    private double meanFPS;
    private bool inputOpened;
    
    /// <summary>
    /// Must be set before the worker runs, since the progress calculation reads its start and frame
    /// count.
    /// </summary>
    FrameRange video;
    public FrameRange GetFrameSource()
    {
        return video;
    }
    public void SetFrameSource(FrameRange recording)
    {
        if (recording == null)
            throw new ArgumentNullException("recording");
        this.video = recording;
    }

    protected sealed override void OnStart()
    {
        var vd = OpenVideoToPrepare();
        
        if (vd == null) return;
        // inputOpened is set only after the file opened, so Dispose deletes the file only for a
        // failed task that got this far.
        inputOpened = true;
        
        meanFPS = vd.GetRecordingInfo().FramesPerSecond;

        ProcessFrame(vd);
    }
    /// <summary>
    /// The remaining-time estimate takes five and three seconds of frames at the source frame rate,
    /// e.g. 150 and 90 at 30 fps; before OnStart has set the rate, both are 0.
    /// </summary>
    protected sealed override void DoCreateResources()
    {
        InitializeDepartureCalculator(
            (int)(5 * meanFPS),
            (int)(3 * meanFPS)
            );
    }

    private IFrameSource OpenVideoToPrepare()
    {
        IFrameSource video = null;
        try
        {
            video = new FrameReader(File.OpenRead(GetName()), true);
        }
        catch (Exception exc)
        {
            ErrorMessage = string.Format(EncryptedResourceLoader.GetString(382323952), GetName(), exc.Message);
            return null;
        }
        return video;
    }

    #region Progress reporting (additional controls)
    protected virtual void OnBeforeWork() { }
    protected virtual void OnAfterWork() { }
    #endregion Progress reporting (additional controls)

    #region Thread support
    protected sealed override void OnResume()
    {
        backgroundWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
        backgroundWorker.DoWork += backgroundWorker_DoWork;
        backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;

        backgroundWorker.RunWorkerAsync(null);
    }
    /// <summary>
    /// The completion handler is attached before CancelAsync so the signal cannot be missed. The
    /// wait is capped at 2 seconds, and if the worker was idle the result is false. The handler
    /// swallows ObjectDisposedException because completion may arrive after the wait handle is
    /// disposed.
    /// </summary>
    protected override bool OnPause()
    {
        bool cancelled = false;
        using (var cancelWaitHandle = new ManualResetEvent(false))
        {
            backgroundWorker.RunWorkerCompleted += (sender, e) =>
            {
                try{cancelWaitHandle.Set();}catch(ObjectDisposedException){}
                cancelled = e.Cancelled;
            };
            if (backgroundWorker.IsBusy)
            {
                backgroundWorker.CancelAsync();
                cancelWaitHandle.WaitOne(2000);
            }
        }
        backgroundWorker.Dispose();
        backgroundWorker = null;

        return cancelled;
    }
    void backgroundWorker_DoWork(object arg1, DoWorkEventArgs arg2)
    {
        var sender = (BackgroundWorker) arg1;

        OnBeforeWork();
        if (sender.CancellationPending)
        {
            arg2.Cancel = true;
            return;//stopped before recording did start
        }

        // Progress counts the current frame as done within the range, e.g. start 100, current 149
        // and 100 frames give 0.5.
        while (HasNextFrame())
        {
            Progress = ((double)(GetCurrentFrameIndex() - GetFrameSource().GetStart() + 1)) / GetFrameSource().FrameCount;
            if (sender.CancellationPending)
            {
                arg2.Cancel = true;
                break;
            }
        }
        // OnAfterWork runs after the loop finishes or breaks on cancellation, but not on the early
        // return above.
        OnAfterWork();
    }
    void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        // An error is reported only if the task is not already in Error, and a clean finish marks
        // Completed only from InProgress; a cancelled run leaves the status alone.
        if (e.Error != null)
        {
            TryInvokeSynchronized(() =>
            {
                if (Status != TaskStatus.Error)
                {
                    ErrorMessage = string.Format(EncryptedResourceLoader.GetString(382323931), e.Error.UnwrapOne().Message);
                }
            });
        }
        else
        {
            if (!e.Cancelled)
            {
                TryInvokeSynchronized(() =>
                {
                    if (Status == TaskStatus.InProgress)
                        Status = TaskStatus.Completed;
                });
            }
        }
    }
    #endregion Thread support

    void IDisposable.Dispose()
    {
        if (backgroundWorker != null)
        {
            backgroundWorker.Dispose();
            backgroundWorker = null;
        }
        try
        {
            Cleanup();
        }
        catch (Exception exc)
        {
            traceSource.Warning(exc, "Task finalization exception");
        }

        // The file at the path from GetDescription is deleted only after a failed task that opened
        // its input; a failure to delete is ignored.
        if (Status == TaskStatus.Error && inputOpened)//cleanup file
        {
            try
            {
                string failedVideoFilePath = this.GetDescription();
                File.Delete(failedVideoFilePath);
            }
            catch { }
        }
    }

    #region Run/Cancel routines
    protected abstract void ProcessFrame(IFrameSource source);
    protected abstract bool HasNextFrame();
    protected abstract int GetCurrentFrameIndex();
    protected abstract void Cleanup();
    #endregion Run/Cancel routines
}
