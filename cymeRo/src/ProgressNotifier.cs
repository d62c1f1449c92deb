/*
 * Shows message boxes, file dialogs and task dialogs on the application's main dispatcher,
 * whichever thread asks, and mirrors attached progress reporters on the main window's taskbar
 * button. Each dialog call goes through ErrorMessageOnMainThread, which runs inline on the
 * dispatcher thread and otherwise probes the dispatcher before blocking on Invoke. Reporters share
 * one lock-guarded list. Attaching, detaching or any progress change recomputes the taskbar state
 * from that list and posts it asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using TaskDialogInterop;
using cytaRia;

internal sealed class ProgressNotifier : IDialogService
{
	private readonly IWindowHost _context;

	private volatile bool _isActive;

	private readonly object _taskProgressesLock = new object();

	private readonly List<IProgressReporter> _taskProgresses = new List<IProgressReporter>();

	public ProgressNotifier(IWindowHost context)
	{
		_context = context;
	}

	public bool GetIsReporting()
	{
		return _isActive;
	}

	public void SetIsReporting(bool value)
	{
		_isActive = value;
	}

	public void MoveFile(string title, string message)
	{
		ErrorMessageOnMainThread(delegate
		{
			Window owner = _context.GetWindow();
			MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Hand);
		});
	}

	public void CopyFile(string title, string message)
	{
		ErrorMessageOnMainThread(delegate
		{
			Window owner = _context.GetWindow();
			MessageBox.Show(owner, message, title, MessageBoxButton.OK);
		});
	}

	public bool FileEquals(string title, string message)
	{
		return ErrorMessageOnMainThread(() => MessageBox.Show(_context.GetWindow(), message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
	}

	public string ResolvePath(string directory, string fileName, bool mustExist)
	{
		string path = System.IO.Path.Combine(directory, fileName);
		// When mustExist is false, the combined path is returned whether or not the file exists.
		return !mustExist || System.IO.File.Exists(path) ? path : null;
	}

	/// <summary>
	/// Asks for a file to open; the result holds the chosen file and the one-based index of the
	/// chosen filter, or is null when the dialog was cancelled.
	/// </summary>
	public RecordedFile CreateDialog(string title, string filter)
	{
		return ShowFileDialog(new OpenFileDialog { Title = title, Filter = filter });
	}

	public RecordedFile CreatePrompt(string title, string fileName, string filter)
	{
		return ShowFileDialog(new SaveFileDialog { Title = title, FileName = fileName ?? string.Empty, Filter = filter });
	}

	private RecordedFile ShowFileDialog(FileDialog dialog)
	{
		// ShowDialog returns a nullable bool, and only an explicit true yields a result, so
		// cancelling or closing gives null.
		return ErrorMessageOnMainThread(() => dialog.ShowDialog(_context.GetWindow()) == true ? new RecordedFile(dialog.FileName, dialog.FilterIndex) : null);
	}

	public TaskDialogResult ShowTaskDialog(TaskDialogOptions options)
	{
		return ErrorMessageOnMainThread(delegate
		{
			if (options.Owner == null)
			{
				// An owner set by the caller is kept; only a missing one is filled with the host
				// window.
				options.Owner = _context.GetWindow();
			}
			return TaskDialog.Show(options);
		});
	}

	public IDisposable BeginBusy()
	{
		// The scope is created before the override so it records the cursor in force beforehand,
		// and Dispose restores that cursor, which lets nested scopes unwind in order.
		WaitCursorScope scope = new WaitCursorScope();
		Mouse.OverrideCursor = Cursors.Wait;
		return scope;
	}

	public void AttachProgress(IProgressReporter progress)
	{
		lock (_taskProgressesLock)
		{
			progress.ProgressChanged += ReportProgressChanged;
			// Removing first keeps each reporter in the list once and moves a re-attached one to
			// the end, where it takes precedence.
			_taskProgresses.Remove(progress);
			_taskProgresses.Add(progress);
		}
		UpdateTaskbar();
	}

	public void DetachProgress(IProgressReporter progress)
	{
		lock (_taskProgressesLock)
		{
			_taskProgresses.Remove(progress);
			progress.ProgressChanged -= ReportProgressChanged;
		}
		UpdateTaskbar();
	}

	private void ReportProgressChanged(object sender, EventArgs e)
	{
		UpdateTaskbar();
	}

	private void UpdateTaskbar()
	{
		// The value is computed under the lock on the calling thread, and only the resulting value
		// is captured by the posted delegate.
		double? progress = WithLockedTaskProgresses();
		IAppHost requiredService = ServiceLocator.GetRequiredService<IAppHost>();
		Window window = requiredService.GetMainWindow();
		if (window != null)
		{
			requiredService.GetDispatcher().BeginInvoke((Action)delegate
			{
				if (window.TaskbarItemInfo == null)
				{
					window.TaskbarItemInfo = new TaskbarItemInfo();
				}
				if (progress.HasValue)
				{
					window.TaskbarItemInfo.ProgressValue = progress.Value;
					window.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
				}
				else
				{
					window.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
				}
			});
		}
	}

	private double? WithLockedTaskProgresses()
	{
		object taskProgressesLock = _taskProgressesLock;
		bool lockTaken = false;
		double? result;
		try
		{
			Monitor.Enter(taskProgressesLock, ref lockTaken);
			// The last reporter with a value wins: with reporters at 0.2, none and 0.7 in attach
			// order, the taskbar shows 0.7. If no reporter has a value, the result is null and the
			// progress bar is hidden.
			result = _taskProgresses.FindLast((IProgressReporter tp) => tp.Progress.HasValue)?.Progress;
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(taskProgressesLock);
			}
		}
		return result;
	}

	private static void ErrorMessageOnMainThread(Action action)
	{
		Dispatcher mainDispatcher = ServiceLocator.GetRequiredService<IAppHost>().GetDispatcher();
		if (mainDispatcher.CheckAccess())
		{
			action();
			return;
		}
		BlockOtherMessageBoxes(mainDispatcher);
		mainDispatcher.Invoke(action);
	}

	private static TResult ErrorMessageOnMainThread<TResult>(Func<TResult> func)
	{
		Dispatcher mainDispatcher = ServiceLocator.GetRequiredService<IAppHost>().GetDispatcher();
		if (mainDispatcher.CheckAccess())
		{
			return func();
		}
		BlockOtherMessageBoxes(mainDispatcher);
		return mainDispatcher.Invoke(func);
	}

	private static void BlockOtherMessageBoxes(Dispatcher dispatcher)
	{
		// Waits at most one second for the dispatcher to run a trivial call. A null result means
		// it did not run in time, and the method throws instead of blocking indefinitely on the
		// Invoke that follows.
		if (dispatcher.Invoke(() => new object(), TimeSpan.FromSeconds(1.0)) == null)
		{
			throw new InvalidOperationException("Unbelievable! The recording AppCore must be fucked-up! Run!");
		}
	}

	private sealed class WaitCursorScope : IDisposable
	{
		private readonly Cursor _oldCursor;

		public WaitCursorScope()
		{
			_oldCursor = Mouse.OverrideCursor;
		}

		public void Dispose()
		{
			Mouse.OverrideCursor = _oldCursor;
		}
	}
}
