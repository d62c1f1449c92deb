using System;
using System.Diagnostics;
using cytaRia;
using System.Threading;
using zalleLixMath;
using cymeRo.Core.Tasks;

/// <summary>
/// Base <see cref="IBackgroundTask"/> implementation, allowing asynchronous use. Note that the only mechanism
/// provided by this class is synchronization for transitions between <see cref="TaskStatus"/> values. Logic of the
/// task still needs to be synchronized. This was a design decision, since in many cases error handling may be
/// synchronous and replicating the mechanism here would lead to possible deadlocks.
/// </summary>
internal abstract class ProgressTaskBase : IBackgroundTask
{
	#region Fields

	private readonly object _syncRoot = new object();

	private readonly object _syncRoot2 = new object();

	private volatile TaskStatus _status;

	private volatile string _errorMessage;

	private double _progress;

	private TimeSpan _elapsed;

	private TimeSpan? _remaining;

	private readonly Stopwatch _watch = new Stopwatch();

	private SmoothVelocityCalculator _velocityCalc;

	private Timer _timer;

	private string _name;

	private string _description;

	private bool _failed;

	private EventHandler m_Updated;

	#endregion

	#region Construction

	protected ProgressTaskBase()
	{
		_timer = new Timer(OnTimeout);
	}

	#endregion

	#region Abstract API

	protected abstract void OnStart();

	protected abstract void DoCreateResources();

	protected abstract void OnResume();

	protected abstract bool OnPause();

	#endregion

	#region Properties

	/// <summary>
	/// A name of this task - for debugging purposes
	/// </summary>
	public string GetName()
	{
		return _name;
	}

	public void SetDisplayName(string name)
	{
		_name = name;
	}

	/// <summary>
	/// Task description, e.g. used as tooltips in the UI
	/// </summary>
	public string GetDescription()
	{
		return _description;
	}

	public void SetDescription(string description)
	{
		_description = description;
	}

	/// <remarks>
	/// The setter is protected, since in fact it is just an backing property and rendering it public would lead to
	/// someone being able to set it in a way, which would break many internal heuristics.
	/// </remarks>
	public virtual TaskStatus Status
	{
		get
		{
			return _status;
		}
		protected set
		{
			if (value != _status)
			{
				_status = value;
				// Notifications fire only on a real change; assigning the current status does
				// nothing.
				OnStatusChanged();
			}
		}
	}

	/// <summary>
	/// Whether or not this task was cancelled
	/// </summary>
	public bool IsFailed()
	{
		return _failed;
	}

	private void SetFailed(bool failed)
	{
		_failed = failed;
	}

	/// <summary>
	/// An error message indicating a failure of the task
	/// </summary>
	/// <remarks>
	/// The setter is protected, since in fact it is just an backing property and rendering it public would lead to
	/// someone being able to set it in a way, which would break many internal heuristics.
	/// </remarks>
	public string ErrorMessage
	{
		get
		{
			return _errorMessage;
		}
		protected set
		{
			_errorMessage = value;

			// Any assignment, even null, forces the Error status. Only assign this to end the task
			// with a failure.
			Status = TaskStatus.Error;
		}
	}

	/// <summary>
	/// A progress - ranging from 0 to 1.0
	/// </summary>
	/// <remarks>
	/// The setter is protected, since in fact it is just an backing property and rendering it public would lead to
	/// someone being able to set it in a way, which would break many internal heuristics.
	/// </remarks>
	public double Progress
	{
		get
		{
			lock (_syncRoot2)
			{
				return _progress;
			}
		}
		protected set
		{
			lock (_syncRoot2)
			{
				// An unchanged value skips the estimate, but listeners are still notified below.
				if (value != _progress)
				{
					_progress = value;
					Elapsed = _watch.Elapsed;
					// InitializeDepartureCalculator must run before the first change of Progress,
					// otherwise _velocityCalc is null here.
					_velocityCalc.RegisterValue(value, _watch.Elapsed.TotalSeconds);
					double? remainingSeconds = _velocityCalc.EstimateRemainingTime(1.0 - value);
					// When no estimate is available, the previous remaining time is kept rather
					// than cleared.
					if (remainingSeconds.HasValue)
					{
						// The estimate is rounded up to whole seconds, so 12.3 s is shown as 13 s.
						SetRemaining(TimeSpan.FromSeconds(Math.Ceiling(remainingSeconds.Value)));
					}
				}
			}
			// Listeners are notified outside the lock, so a handler reading Progress or Elapsed
			// from another thread cannot deadlock on it.
			RaiseUpdated();
		}
	}

	public TimeSpan Elapsed
	{
		get
		{
			lock (_syncRoot2)
			{
				return _elapsed;
			}
		}
		private set
		{
			lock (_syncRoot2)
			{
				_elapsed = value;
			}
		}
	}

	public TimeSpan? GetRemainingTime()
	{
		lock (_syncRoot2)
		{
			return _remaining;
		}
	}

	private void SetRemaining(TimeSpan? value)
	{
		lock (_syncRoot2)
		{
			_remaining = value;
		}
	}

	#endregion

	#region Events

	public void AddStatusChangedHandler(EventHandler value)
	{
		EventHandler updated = m_Updated;
		EventHandler h;
		do
		{
			h = updated;
			EventHandler value2 = (EventHandler)Delegate.Combine(h, value);
			// The swap succeeds only if no other thread changed the list in the meantime.
			// Otherwise the loop retries with the newer list, so concurrent subscriptions are not
			// lost.
			updated = global::System.Threading.Interlocked.CompareExchange(ref m_Updated, value2, h);
		}
		while (updated != h);
	}

	public void RemoveStatusChangedHandler(EventHandler value)
	{
		EventHandler updated = m_Updated;
		EventHandler h;
		do
		{
			h = updated;
			EventHandler value2 = (EventHandler)Delegate.Remove(h, value);
			updated = global::System.Threading.Interlocked.CompareExchange(ref m_Updated, value2, h);
		}
		while (updated != h);
	}

	#endregion

	#region Events handlers

	/// <summary>
	/// A triggering logic to send the status change notification
	/// </summary>
	protected virtual void RaiseUpdated()
	{
		EventHandler handler = m_Updated;
		if (handler == null)
			return;

		handler(this, EventArgs.Empty);
	}

	#endregion

	#region Public functionality

	/// <summary>
	/// Call internal task <see cref="OnStart"/> method, encapsulated with the synchronization mechanism. If the
	/// task has already left the <see cref="TaskStatus.Enqueued"/> state, nothing else happens
	/// </summary>
	public void Start()
	{
		lock (_syncRoot)
		{
			EnsureStatus(TaskStatus.Enqueued);
			OnStart();
			// OnStart may move the task out of Enqueued itself, for example to Error. Resources are
			// then not created and the task is not resumed here.
			if (Status == TaskStatus.Enqueued)
			{
				DoCreateResources();
				OnResume();
				Status = TaskStatus.InProgress;
			}
		}
	}

	/// <summary>
	/// Cancel currently running task
	/// </summary>
	public void Cancel()
	{
		lock (_syncRoot)
		{
			EnsureStatus(TaskStatus.InProgress, TaskStatus.Paused, TaskStatus.Enqueued);
			if (Status == TaskStatus.InProgress)
			{
				// The result of OnPause is ignored; cancellation proceeds regardless.
				OnPause();
			}
			SetFailed(true);
			// Setting ErrorMessage also moves the task to Error, which stops the stopwatch,
			// disposes the timer and this task. IsFailed must therefore be set before this line so
			// listeners already see it.
			ErrorMessage = EncryptedResourceLoader.GetString(382326444);
		}
	}

	/// <summary>
	/// Call the internal task <see cref="OnPause"/> method encapsulated with the synchronization mechanism
	/// </summary>
	public void Pause()
	{
		lock (_syncRoot)
		{
			EnsureStatus(TaskStatus.InProgress);
			OnPause();
			Status = TaskStatus.Paused;
		}
	}

	/// <summary>
	/// Call the internal task <see cref="OnResume"/> method encapsulated with the synchronization mechanism
	/// </summary>
	public void Resume()
	{
		lock (_syncRoot)
		{
			EnsureStatus(TaskStatus.Paused);
			OnResume();
			Status = TaskStatus.InProgress;
		}
	}

	#endregion

	#region Protected API

	/// <summary>
	/// Validate that a current status (via property <see cref="Status"/>) equals to a one of the given statuses,
	/// otherwise raise <see cref="InvalidOperationException"/>
	/// </summary>
	/// <param name="requiredStatuses">A collection of possble statuses</param>
	protected void EnsureStatus(params TaskStatus[] requiredStatuses)
	{
		if (Array.IndexOf(requiredStatuses, Status) < 0)
		{
			throw new InvalidOperationException(string.Format(EncryptedResourceLoader.GetString(382326451), Status, string.Join(EncryptedResourceLoader.GetString(382314415), requiredStatuses)));
		}
	}

	/// <summary>
	/// Invoke the given action under the synchronization lock if it is free right now, otherwise invoke it
	/// asynchronously via <see cref="DelegateHelper.InvokeAsync"/> once the lock can be taken.
	/// This is particularly useful when being triggered from the UI thread, which might otherwise deadlock on the
	/// synchronization mechanism of a task running concurrently
	/// </summary>
	protected void TryInvokeSynchronized(Action action)
	{
		// The action runs inline only when the lock is free. Otherwise it is queued, so the caller
		// never blocks on a running transition.
		if (Monitor.TryEnter(_syncRoot))
		{
			try
			{
				action();
			}
			finally
			{
				Monitor.Exit(_syncRoot);
			}
		}
		else
		{
			DelegateHelper.InvokeAsync(delegate
			{
				lock (_syncRoot)
				{
					action();
				}
			});
		}
	}

	/// <summary>
	/// A callback invoked when the <see cref="Status"/> changes
	/// </summary>
	protected virtual void OnStatusChanged()
	{
		if (Status != TaskStatus.Error)
		{
			// The field is written directly because going through the ErrorMessage setter would
			// force the status back to Error.
			_errorMessage = null;
		}
		switch (Status)
		{
		case TaskStatus.InProgress:
			_watch.Start();
			// A due time of 0 fires one tick at once, then one every 1000 ms while running.
			_timer?.Change(0, 1000);
			break;
		case TaskStatus.Paused:
		case TaskStatus.Completed:
		case TaskStatus.Error:
			_watch.Stop();
			// A due time of -1 (Timeout.Infinite) suspends the timer without disposing it, so
			// Resume can restart it.
			_timer?.Change(-1, 0);
			break;
		}
		TaskStatus taskStatus = Status;
		// Completed and Error are terminal. The timer is dropped and this task disposed, so a
		// later InProgress status starts the stopwatch but no longer ticks, since _timer is null.
		if (taskStatus == TaskStatus.Completed || taskStatus == TaskStatus.Error)
		{
			_timer?.Dispose();
			_timer = null;
			DisposableHelper.SafeDispose(this);
		}
		RaiseUpdated();
	}

	/// <summary>
	/// Reset the task execution information storage and prime internal departure statistics (velocity) calculations
	/// </summary>
	/// <param name="departureSkip">An amount of departures to skip - useful when a number of iteration has been alredy executed</param>
	/// <param name="totalDepartures">An amount of total departures</param>
	protected void InitializeDepartureCalculator(int departureSkip, int totalDepartures)
	{
		// Resetting the stopwatch restarts Elapsed from zero for the new run.
		_watch.Reset();
		_velocityCalc = new SmoothVelocityCalculator(0.01, departureSkip, totalDepartures);
		SetRemaining(null);
		// If progress is already 0, the setter skips the calculator and only raises the update.
		Progress = 0.0;
	}

	#endregion

	#region Timer

	private void RaiseElapsedUpdate()
	{
		Elapsed = _watch.Elapsed;
		RaiseUpdated();
	}

	/// <summary>
	/// This runs on a timer thread, so Updated handlers may be raised off the UI thread.
	/// </summary>
	private void OnTimeout(object state)
	{
		RaiseElapsedUpdate();
	}

	#endregion
}
