using System;
using System.Diagnostics;
using System.Threading;

using zalleLixMath;
using cytaRia;

namespace cymeRo.Converter
{
	/// <summary>
	/// Represents a single file for background converting.
	/// </summary>
	abstract class TaskBase : ITask
	{
		volatile TaskStatus status;
		volatile string errorMessage;
		decimal progress;
		TimeSpan elapsed;
		TimeSpan remainingEstimate;
		SmoothVelocityCalculator throughputCalculator;
		readonly object statusPropsSync = new object();
		readonly Stopwatch stopwatch = new Stopwatch();
		readonly Timer elapsedTimer;

		/// <summary>
		/// Allows concrete classes to create the task.
		/// </summary>
		protected TaskBase()
		{
			// Created without a due time, so it does not tick until the status becomes InProgress.
			elapsedTimer = new Timer(_ => OnElapsedTimerTick());
		}

		/// <summary>
		/// Gets the name of the input file.
		/// </summary>
		public string InputFileName { get; set; }

		/// <summary>
		/// Gets or sets the name of the output file.
		/// </summary>
		public string OutputFileName { get; set; }

		/// <summary>
		/// Gets the current status of the task.
		/// </summary>
		public virtual TaskStatus Status
		{
			get
			{
				return status;
			}

			protected set
			{
				// Setting the same status again raises no change notification.
				if (value != status)
				{
					status = value;
					OnStatusChanged();
				}
			}
		}

		/// <summary>
		/// Gets a detailed error message, if <see cref="Status"/> is <see cref="TaskStatus.Error"/>.
		/// </summary>
		public string ErrorMessage
		{
			get
			{
				return errorMessage;
			}

			protected set
			{
				errorMessage = value;
				// Setting the message always forces the Error status, so callers cannot attach a
				// message to any other status.
				Status = TaskStatus.Error;
			}
		}

		/// <summary>
		/// Gets a value in range <c>[0;1]</c> specifying approximate progress towards 
		/// the task completion (starts with <c>0.0</c>, ends with <c>1.0</c>).
		/// </summary>
		public decimal Progress
		{
			get
			{
				lock (statusPropsSync)
				{
					return progress;
				}
			}

			protected set
			{
				lock (statusPropsSync)
				{
					if (value != progress)
					{
						progress = value;
						Elapsed = stopwatch.Elapsed;
						// Seconds come from the stopwatch, so paused time is excluded from the
						// rate.
						throughputCalculator.RegisterValue((double)value, stopwatch.Elapsed.TotalSeconds);
						// Until warmed up or while the rate is zero, the previous estimate stays,
						// which is -1 after a reset.
						if (throughputCalculator.IsWarmedUp && throughputCalculator.SmoothVelocity > 0)
						{
							// Remaining fraction over smoothed rate, rounded up: progress 0.4 at
							// 0.02 per second gives ceil(0.6 / 0.02) = 30 seconds.
							RemainingEstimate = TimeSpan.FromSeconds(Math.Ceiling((double)(1 - value) / throughputCalculator.SmoothVelocity));
						}
					}
				}

				// Raised outside the lock so handlers can read the locked properties without
				// holding it.
				DelegateHelper.RaiseEvent(this, StatusUpdated);
			}
		}

		/// <summary>
		/// Gets the time elapsed from the first task start.
		/// </summary>
		public TimeSpan Elapsed
		{
			get
			{
				lock (statusPropsSync)
				{
					return elapsed;
				}
			}
			private set
			{
				lock (statusPropsSync)
				{
					elapsed = value;
				}
			}
		}

		/// <summary>
		/// Gets an estimate on the remaining time until the task completes.
		/// A negative value means there is not enough data for an estimate.
		/// </summary>
		public TimeSpan RemainingEstimate
		{
			get
			{
				lock (statusPropsSync) { return remainingEstimate; }
			}
			private set
			{
				lock (statusPropsSync) { remainingEstimate = value; }
			}
		}

		/// <summary>
		/// Occurs when the task status changes.
		/// </summary>
		public event EventHandler StatusUpdated;

		/// <summary>
		/// Starts the task.
		/// </summary>
		public abstract void Start();

		/// <summary>
		/// Cancels the task. Once cancelled, cannot be resumed.
		/// </summary>
		public abstract void Cancel();

		/// <summary>
		/// Pauses the task. May be resumed later.
		/// </summary>
		public abstract void Pause();

		/// <summary>
		/// Resumes the task if it has been paused earlier.
		/// </summary>
		public abstract void Resume();

		/// <summary>
		/// Handles changes of the task <see cref="Status"/>.
		/// </summary>
		protected virtual void OnStatusChanged()
		{
			switch (Status)
			{
				case TaskStatus.Paused:
				case TaskStatus.Completed:
				case TaskStatus.Error:
					stopwatch.Stop();
					// Stops ticking while the task is not running; the stopwatch keeps the total
					// across pauses.
					elapsedTimer.Change(Timeout.Infinite, 0);
					break;

				case TaskStatus.InProgress:
					stopwatch.Start();
					// Fires at once, then every second, so Elapsed refreshes even without
					// progress.
					elapsedTimer.Change(0, 1000);
					break;
			}

			if (Status != TaskStatus.Error)
			{
				// Clears any old message once the task leaves the Error state.
				errorMessage = null;
			}

			if (Status == TaskStatus.Completed || Status == TaskStatus.Error)
			{
				// Completed and Error are final, so the timer is released and never restarted.
				elapsedTimer.Dispose();
			}

			DelegateHelper.RaiseEvent(this, StatusUpdated);
		}

		/// <summary>
		/// Checks that <see cref="Status"/> is valid for the call, throws exception otherwise.
		/// </summary>
		protected void CheckStatusIsValid(params TaskStatus[] validStatuses)
		{
			// An empty list of valid statuses rejects every call.
			if (Array.IndexOf(validStatuses, Status) < 0)
			{
				throw new InvalidOperationException(string.Format(
					"Invalid status {0} for the call. Should be one of: {1}.",
					Status, string.Join(", ", validStatuses)));
			}
		}

		/// <summary>
		/// Inits time calculation fields.
		/// </summary>
		protected void ResetTimeCalculation(int windowSize, int warmUpSize)
		{
			stopwatch.Reset();
			// Must run before Progress is set, since the Progress setter uses this calculator.
			throughputCalculator = new SmoothVelocityCalculator(0.01, windowSize, warmUpSize);
			RemainingEstimate = TimeSpan.FromSeconds(-1);
			Progress = 0;
		}

		/// <summary>
		/// Periodically called to update Elapsed time even
		/// when there were no updates to Progress.
		/// </summary>
		void OnElapsedTimerTick()
		{
			Elapsed = stopwatch.Elapsed;
			DelegateHelper.RaiseEvent(this, StatusUpdated);
		}
	}
}
