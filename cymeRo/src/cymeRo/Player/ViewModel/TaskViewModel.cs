/*
 * Wraps one PlayerTask for display, exposing its progress, remaining and elapsed time and error as
 * bindable text, plus commands to cancel it or open its output folder. When the task raises
 * StatusUpdated, the refresh is queued to the main thread. There it re-raises change notifications
 * for the task-derived properties and re-checks both commands' availability. Cancelling first
 * raises CancelRequested so that a listener can veto it before the task itself is cancelled.
 */
using cytaRia;
using cymeRo.Core.Player;
using cymeRo.ViewModel;
using zensaNix;
using System;
using System.ComponentModel;

namespace cymeRo.Player.ViewModel
{
	internal class TaskViewModel : ViewModelBase
	{
		private readonly PlayerTask task;

		private readonly DelegateCommand cancelCommand;

		private readonly DelegateCommand openOutputFolderCommand;

		public PlayerTask Task => task;

		public string InputFileName => task.InputFileName;

		public string OutputFileName
		{
			get
			{
				return task.OutputFileName;
			}
			set
			{
				task.OutputFileName = value;
				OnPropertyChanged("OutputFileName");
			}
		}

		public double ProgressValue => task.Progress;

		public string Remaining
		{
			get
			{
				TimeSpan? timeSpan = task.TimeRemaining;
				// A task with no estimate yet shows Placeholders.TimeUnknown instead of a rounded
				// time span.
				return timeSpan.HasValue ? Formatter.RoundTimeSpan(task.TimeRemaining.Value) : Placeholders.TimeUnknown;
			}
		}

		public string Elapsed
		{
			get
			{
				TimeSpan elapsed = task.Elapsed;
				// Hours are shown only when the hours component is non-zero, so 1:05:30 renders as
				// "01:05:30" and 0:05:30 as "05:30".
				string format = ((elapsed.Hours > 0) ? "hh\\:mm\\:ss" : "mm\\:ss");
				elapsed = task.Elapsed;
				return elapsed.ToString(format);
			}
		}

		public string Error => task.ErrorMessage;

		protected bool IsCompleted => Task.Status == TaskStatus.Completed;

		public System.Windows.Input.ICommand CancelCommand => cancelCommand;

		public System.Windows.Input.ICommand OpenOutputFolderCommand => openOutputFolderCommand;

		public event EventHandler<CancelEventArgs> CancelRequested;

		public TaskViewModel(PlayerTask task)
		{
			this.task = task;
			task.StatusUpdated += task_StatusUpdated;
			// Cancel is only offered while the task is running or paused.
			cancelCommand = new DelegateCommand(Cancel, () => task.Status == TaskStatus.InProgress || task.Status == TaskStatus.Paused);
			openOutputFolderCommand = new DelegateCommand(delegate
			{
				ServiceLocator.GetRequiredService<FolderOpener>().OpenParentOfFile(Task.OutputFileName);
			}, () => IsCompleted);
		}

		private void Cancel()
		{
			CancelEventArgs cancelEventArgs = new CancelEventArgs();
			// A handler can set Cancel on the args to stop the cancellation; the status is checked
			// again because the task may have finished while handlers ran.
			DelegateHelper.RaiseEvent(this, this.CancelRequested, cancelEventArgs);
			if (!cancelEventArgs.Cancel && (task.Status == TaskStatus.InProgress || task.Status == TaskStatus.Paused))
			{
				task.Cancel();
			}
		}

		private void task_StatusUpdated(object sender, EventArgs e)
		{
			// BeginInvoke queues the refresh without waiting, so notifications and CanExecute
			// re-evaluation run later on the main thread rather than on the thread that raised the
			// event.
			ViewModelHelper.BeginInvokeOnMainThread(OnTaskStatusUpdated);
		}

		/// <summary>
		/// Overrides that skip the base call lose these notifications and the command refresh.
		/// </summary>
		protected virtual void OnTaskStatusUpdated()
		{
			OnPropertyChanged("ProgressValue");
			OnPropertyChanged("Remaining");
			OnPropertyChanged("Elapsed");
			OnPropertyChanged("Error");
			cancelCommand.InvalidateCanExecute();
			openOutputFolderCommand.InvalidateCanExecute();
		}
	}
}
