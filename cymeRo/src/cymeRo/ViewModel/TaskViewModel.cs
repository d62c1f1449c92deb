/*
 * Adapts one background task for data binding. Status changes from the task are passed to the main
 * thread, which then raises property-change notifications for each derived property, fires the
 * progress event and re-evaluates both commands. Each displayed property reads the task on demand,
 * so nothing is cached between updates. Cancellation first raises CancelRequested, and any handler
 * can veto it before the task is told to stop.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

using cytaRia;
using cymeRo.Core.Tasks;
using zensaNix;

namespace cymeRo.ViewModel
{
    internal class TaskViewModel : ViewModelBase, IProgressReporter
    {
        private readonly IBackgroundTask task;
        private readonly DelegateCommand cancelCommand;
        private readonly DelegateCommand openOutputFolderCommand;

        /// <summary>
        /// Backing delegate for CancelRequested; a handler sets Cancel on the args to stop Cancel
        /// from reaching the task.
        /// </summary>
        private EventHandler<CancelEventArgs> cancelRequested;
        private EventHandler progressChangedImpl;
        private bool silentUI;

        public TaskViewModel(IBackgroundTask task)
        {
            this.task = task;
            // This subscription drives every refresh below; without it, bound properties and
            // command states would never update.
            task.AddStatusChangedHandler(task_StatusUpdated);
            // Cancel is offered only while the task is running or paused.
            this.cancelCommand = new DelegateCommand(Cancel, () => task.Status == TaskStatus.InProgress || task.Status == TaskStatus.Paused);
            // The task description is used as the folder to open, and the command is enabled only
            // for status Completed, not Error.
            this.openOutputFolderCommand = new DelegateCommand(() => ServiceLocator.GetRequiredService<IFileOperations>().OpenFolder(Task.GetDescription()), () => this.IsCompleted);
        }

        public IBackgroundTask Task => this.task;

        public string InputFileName => Task.GetName();

        public string OutputFileName => Task.GetDescription();

        public bool HasBeenStarted => Task.Status != TaskStatus.Enqueued;

        public bool IsRunning => Task.Status == TaskStatus.InProgress;

        public bool HasFinished => Task.Status == TaskStatus.Completed || Task.Status == TaskStatus.Error;

        public double ProgressValue => Task.Progress;

        public string Remaining
        {
            get
            {
                var remaining = Task.GetRemainingTime();
                // When the task gives no remaining-time estimate, the localized fallback text is
                // shown instead.
                return remaining.HasValue ? Formatter.RoundTimeSpan(remaining.Value) : LocalizedStrings3.LocalizedText035();
            }
        }

        public string Elapsed
        {
            get
            {
                var elapsed = Task.Elapsed;
                // Hours appear only when non-zero, so 1 h 5 min 3 s gives "1:05:03" and 4 min 7 s
                // gives "4:07".
                return elapsed.ToString(elapsed.Hours > 0 ? @"h\:mm\:ss" : @"m\:ss");
            }
        }

        public string Error => Task.ErrorMessage;

        protected bool IsCompleted => Task.Status == TaskStatus.Completed;

        public ICommand CancelCommand => this.cancelCommand;

        public ICommand OpenOutputFolderCommand => this.openOutputFolderCommand;

        public event EventHandler<CancelEventArgs> CancelRequested
        {
            add { this.cancelRequested += value; }
            remove { this.cancelRequested -= value; }
        }

        public bool SilentUI
        {
            get { return silentUI; }
            set { silentUI = value; }
        }

        #region IProgressReporter Members

        /// <summary>
        /// Reports no progress at all until the task has left the Enqueued state.
        /// </summary>
        double? IProgressReporter.Progress => HasBeenStarted ? ProgressValue : null;

        event EventHandler IProgressReporter.ProgressChanged
        {
            add { progressChangedImpl += value; }
            remove { progressChangedImpl -= value; }
        }

        #endregion

        private void Cancel()
        {
            var args = new CancelEventArgs();
            DelegateHelper.RaiseEvent(this, cancelRequested, args);
            if (args.Cancel)
                return;

            // Status is checked again because it can change after CanExecute was last evaluated.
            if (Task.Status == TaskStatus.InProgress || Task.Status == TaskStatus.Paused)
                Task.Cancel();
        }

        private void task_StatusUpdated(object sender, EventArgs e)
        {
            // The status event may arrive on a worker thread, so the refresh is queued to the main
            // thread for the bindings.
            ViewModelHelper.BeginInvokeOnMainThread(OnTaskStatusUpdated);
        }

        protected virtual void OnTaskStatusUpdated()
        {
            OnPropertiesChanged(
                nameof(IsRunning),
                nameof(HasBeenStarted),
                nameof(HasFinished),
                nameof(ProgressValue),
                nameof(Elapsed),
                nameof(Remaining),
                nameof(Error));

            this.progressChangedImpl?.Invoke(this, EventArgs.Empty);

            // invalidate commands as CanExecute states might have changed
            this.cancelCommand.InvalidateCanExecute();
            this.openOutputFolderCommand.InvalidateCanExecute();
        }
    }
}
