/*
 * Merges several video files into one output file on a worker thread and reports progress to the
 * UI and to an optional dialog service. RunAsync marks the run as active, attaches itself as a
 * progress reporter and awaits DoMerge on the thread pool. DoMerge opens every input, creates the
 * output and has a MultiStreamWriter copy frames until it runs out or the token is cancelled.
 * About every 200 ms it posts the frame counts and elapsed time to the main thread, where
 * UpdateMergeProgress updates the bound properties. A failed or cancelled merge deletes the
 * partial output file, and errors reach the caller as ApplicationException with localized text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using cytaRia;
using zensaNix;
using zalleLixMath;

namespace cymeRo.ViewModel
{
    internal class VideoMergerViewModel : ViewModelBase, IProgressReporter
    {
        private static readonly TraceWriter trace = new TraceWriter(typeof(VideoMergerViewModel));
        
        private bool isRunning;
        private long totalFrameCount;
        private long mergedFrameCount;
        private double progress;
        private string remainingTime;
        /// <summary>
        /// Records frames written against elapsed stopwatch seconds to estimate the remaining time;
        /// RunAsync resets it at the start of each run.
        /// </summary>
        private readonly SmoothVelocityCalculator frameRate = new SmoothVelocityCalculator(0.1, 50, 20);

        public VideoMergerViewModel()
        {
        }

        #region Properties

        public bool IsRunning
        {
            get { return isRunning; }
            // ProgressChanged is raised only when SetPropertyValue returns true, so listeners see
            // the IProgressReporter.Progress value switch between null and a number.
            private set { if (SetPropertyValue(value, ref isRunning)) RaiseProgressChanged(); }
        }

        public long TotalFrameCount
        {
            get { return totalFrameCount; }
            private set { SetPropertyValue(value, ref totalFrameCount); }
        }

        public long MergedFrameCount
        {
            get { return mergedFrameCount; }
            private set { SetPropertyValue(value, ref mergedFrameCount); }
        }

        public double Progress
        {
            get { return progress; }
            private set { if (SetPropertyValue(value, ref progress)) RaiseProgressChanged(); }
        }

        public string RemainingTime
        {
            get { return remainingTime; }
            private set { SetPropertyValue(value, ref remainingTime); }
        }

        #endregion

        #region IProgressReporter

        /// <summary>
        /// Reports null while idle, so an attached reporter shows no stale value between runs.
        /// </summary>
        double? IProgressReporter.Progress => IsRunning ? Progress : null;

        event EventHandler IProgressReporter.ProgressChanged
        {
            add { this.progressChangedImpl += value; }
            remove { this.progressChangedImpl -= value; }
        }

        private event EventHandler progressChangedImpl;

        private void RaiseProgressChanged()
        {
            progressChangedImpl?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        public async Task RunAsync(IEnumerable<string> inputFileNames, string outputFileName, CancellationToken ctoken)
        {
            IDialogService dialogService = ServiceLocator.GetService<IDialogService>();

            // IsRunning is set before AttachProgress so the dialog service already reads a
            // non-null progress when it attaches.
            IsRunning = true;
            dialogService?.AttachProgress(this);
            Progress = 0;
            frameRate.Reset(0);
            try
            {
                await Task.Run(() => DoMerge(inputFileNames, outputFileName, ctoken));
                // A cancelled run keeps its partial progress instead of jumping to complete.
                if (!ctoken.IsCancellationRequested) Progress = 1;
            }
            finally
            {
                // Runs on success, failure and cancellation, so the reporter is always detached
                // and IsRunning cleared.
                dialogService?.DetachProgress(this);
                IsRunning = false;
            }
        }

        private void DoMerge(IEnumerable<string> inputFileNames, string outputFileName, CancellationToken ctoken)
        {
            List<Stream> inputStreams = new List<Stream>();
            Stream outputStream = null;
            string inputFileName;
            bool success = false;
            try
            {
                foreach (var fileName in inputFileNames)
                {
                    inputFileName = fileName;
                    try
                    {
                        inputStreams.Add(File.OpenRead(inputFileName));
                    }
                    catch (Exception ex)
                    {
                        trace.Warning(ex, "Failed to open input file {0}", inputFileName);
                        throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText051(), inputFileName, ex.Message), ex);
                    }
                }
                // The output is created only after every input has opened, so a bad input never
                // leaves an empty output file behind.
                try
                {
                    outputStream = File.Create(outputFileName);
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Failed to create output file {0}", outputFileName);
                    throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText054(), outputFileName, ex.Message), ex);
                }
                try
                {
                    using (var merger = new MultiStreamWriter(inputStreams, outputStream, null))
                    {
                        // A single input is never checked; only two or more streams must satisfy
                        // IsHomogeneous.
                        if (inputStreams.Count > 1 && !merger.IsHomogeneous())
                        {
                            throw new ApplicationException(LocalizedStrings3.LocalizedText057());
                        }

                        bool haveMoreFrames = true;
                        double lastDisplayTime = 0;
                        Stopwatch sw = Stopwatch.StartNew();
                        while (haveMoreFrames && !ctoken.IsCancellationRequested)
                        {
                            haveMoreFrames = merger.TryWriteNextFrame();

                            if (sw.ElapsedMilliseconds - lastDisplayTime > 200)
                            {
                                lastDisplayTime = sw.ElapsedMilliseconds;
                                // The timestamp is read here, on the worker thread, so the value
                                // passed to the main thread is the one from when this update was
                                // taken.
                                double timeStamp = sw.Elapsed.TotalSeconds;
                                ViewModelHelper.BeginInvokeOnMainThread(() => UpdateMergeProgress(merger.GetFramesWritten(), merger.FrameCount, timeStamp));
                            }
                        }
                        sw.Stop();
                        success = true;   // otherwise delete the file in "finally"
                    }
                }
                catch (InvalidFrameException ex)
                {
                    trace.Warning(ex, "Video format mismatch");
                    throw new ApplicationException(string.Format(LocalizedStrings3.LocalizedText052(), ex.Message), ex);
                }
                catch (ApplicationException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    trace.Warning(ex, "Failed to merge videos");
                    throw new ApplicationException(LocalizedStrings3.LocalizedText055(), ex);
                }
            }
            finally
            {
                // Streams are closed before the delete so the output file is no longer held open.
                ApplicationHelpers.DisposeAll(inputStreams);
                ApplicationHelpers.DisposeAll(new IDisposable[] { outputStream });
                // A cancelled loop still ends with success set, so the token is checked again here
                // to remove the incomplete file.
                if(outputStream != null && (!success || ctoken.IsCancellationRequested))
                {
                    // remove incomplete output file
                    try
                    {
                        File.Delete(outputFileName);
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is only logged, so it never hides the exception that is
                        // already propagating.
                        trace.Warning(ex, "Failed to delete output file ({0})", outputFileName);
                    }
                }
            }
        }

        private void UpdateMergeProgress(long currentFrame, long totalFrames, double timeStamp)
        {
            // For example 250 of 1000 frames gives 0.25; a total of zero gives NaN or infinity.
            double progress = currentFrame / (double)totalFrames;

            frameRate.RegisterValue(currentFrame, timeStamp);
            double? remainingTime = frameRate.EstimateRemainingTime(totalFrames - currentFrame);

            TotalFrameCount = totalFrames;
            MergedFrameCount = currentFrame;
            Progress = progress;
            // The estimate is rounded up to whole seconds, so 12.3 s is shown as 13 s; with no
            // estimate a localized placeholder is shown.
            RemainingTime = (remainingTime.HasValue) ? $"{Formatter.RoundTimeSpan(TimeSpan.FromSeconds(Math.Ceiling((double)remainingTime)))}" : LocalizedStrings3.LocalizedText035();
        }
    }
}
