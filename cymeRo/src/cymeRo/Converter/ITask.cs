using System;

namespace cymeRo.Converter
{
	/// <summary>
	/// Represents a single conversion task.
	/// </summary>
	interface ITask
	{
		/// <summary>
		/// Gets the name of the input file.
		/// </summary>
		string InputFileName { get; }

		/// <summary>
		/// Gets or sets the name of the output file.
		/// </summary>
		string OutputFileName { get; set; }

		/// <summary>
		/// Gets the current status of the task.
		/// </summary>
		TaskStatus Status { get; }

		/// <summary>
		/// Gets a detailed error message, if <see cref="Status"/> is <see cref="TaskStatus.Error"/>.
		/// </summary>
		string ErrorMessage { get; }

		/// <summary>
		/// Gets a value in range <c>[0;1]</c> specifying approximate progress towards 
		/// the task completion (starts with <c>0.0</c>, ends with <c>1.0</c>).
		/// </summary>
		decimal Progress { get; }

		/// <summary>
		/// Gets the time elapsed from the first task start.
		/// </summary>
		TimeSpan Elapsed { get; }

		/// <summary>
		/// Gets an estimate on the remaining time until the task completes.
		/// A negative value means there is not enough data for an estimate.
		/// </summary>
		TimeSpan RemainingEstimate { get; }

		/// <summary>
		/// Occurs when the task status changes.
		/// </summary>
		event EventHandler StatusUpdated;

		/// <summary>
		/// Starts the task.
		/// </summary>
		void Start();

		/// <summary>
		/// Pauses the task. May be resumed later.
		/// </summary>
		void Pause();

		/// <summary>
		/// Resumes the task if it has been paused earlier.
		/// </summary>
		void Resume();

		/// <summary>
		/// Cancels the task. Once cancelled, cannot be resumed.
		/// </summary>
		void Cancel();
	}
}
