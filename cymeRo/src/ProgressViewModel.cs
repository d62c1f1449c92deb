using System;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using cytaRia;
using zensaNix;
using cymeRo.ViewModel;

/// <summary>
/// Runs the thumbnail selection on a worker thread, shows its progress in the dialog service and
/// supports cancelling through CancelCommand.
/// </summary>
sealed class ProgressViewModel : ViewModelBase, IDisposable, IProgressReporter
{
    static readonly TraceWriter Log = new TraceWriter(typeof(ProgressViewModel));
    readonly SynchronizationContext syncContext;
    int lastPercent;
    readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    readonly ICommand cancelCommand;
    double progress;
    EventHandler progressChanged;
    bool isSynchronizing;
    readonly ThumbnailSelector selector = new ThumbnailSelector();

    public ProgressViewModel()
    {
        // Captured on the constructing thread, normally the UI thread, so later progress updates
        // can be posted back to it.
        syncContext = SynchronizationContext.Current;
        selector.AddProgressChanged(OnSelectorProgressChanged);
        // The second argument is null, so the command is never disabled.
        cancelCommand = new DelegateCommand(() => cancellation.Cancel(), null);
    }

    public void Dispose()
    {
        selector.RemoveProgressChanged(OnSelectorProgressChanged);
        cancellation.Dispose();
    }

    public ICommand CancelCommand { get { return cancelCommand; } }

    public double Progress
    {
        get { return progress; }
        private set
        {
            if (!SetPropertyValue(value, ref progress, EncryptedResourceLoader.GetString(382307093)))
                return;
            var handler = progressChanged; // Cached as separate variable to avoid race condition

            // Notify about the change to Progress

            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Reports progress as a fraction from 0 to 1.
    /// </summary>
    double? IProgressReporter.Progress { get { return Progress; } }
    public event EventHandler ProgressChanged { add { progressChanged += value; } remove { progressChanged -= value; } }

    public async Task<TimingOptions[]> LoadItemsAsync(string[] itemKeys)
    {
        IDialogService dialogService = ServiceLocator.GetService<IDialogService>();
        // Progress is reset before the dialog attaches, so it never shows a value left over from
        // an earlier run.
        Progress = 0;
        if (dialogService != null)
            dialogService.AttachProgress(this);
        IsSynchronizing = true;
        try
        {
            try
            {
                TimingOptions[] result;
                // The using disposes the token source after one run, so this instance supports
                // only a single load.
                using (cancellation)
                {
                    result = await Task.Run<TimingOptions[]>(() => selector.SelectThumbnails(itemKeys, cancellation.Token));
                    // A cancellation the selector ignored still ends the run with null rather than
                    // a partial result.
                    if (cancellation.IsCancellationRequested)
                        return null;
                }
                // Set to the full value on success, since the last reported whole percent may fall
                // short of 100.
                Progress = 1;
                return result;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, EncryptedResourceLoader.GetString(382311574));
                ViewModelHelper.SafeShowError(LocalizedStrings3.LocalizedText084(), EncryptedResourceLoader.GetString(382311605));
                return null;
            }
        }
        finally
        {
            // Runs on every path, including cancel and error, so the dialog never stays attached.
            IsSynchronizing = false;
            if (dialogService != null)
                dialogService.DetachProgress(this);
        }
    }

    public bool IsSynchronizing { get { return isSynchronizing; } private set { SetPropertyValue(value, ref isSynchronizing, EncryptedResourceLoader.GetString(382309895)); } }

    /// <summary>
    /// Raised on the worker thread; CurrentProgress is read as a percentage from 0 to 100.
    /// </summary>
    void OnSelectorProgressChanged(object sender, EventArgs e)
    {
        double percent = selector.CurrentProgress();
        // Truncated, so 42.9 counts as 42 and at most about 101 UI posts happen per run.
        int wholePercent = (int)percent;
        // Update UI only when the integer value changes

        if (lastPercent != wholePercent)
        {
            lastPercent = wholePercent;
            // Update the GUI

            ViewModelHelper.PostOrCall(syncContext, () => Progress = percent / 100);
        }
    }
}
