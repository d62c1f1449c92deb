namespace cymeRo.Converter
{
	/// <summary>
	/// Represents the status of the conversion task.
	/// </summary>
	enum TaskStatus
	{
		/// <summary>
		/// The task is created, but not started.
		/// </summary>
		Pending,

		/// <summary>
		/// The task is in progress.
		/// </summary>
		InProgress,

		/// <summary>
		/// The task has been paused. It can be resumed later.
		/// </summary>
		Paused,

		/// <summary>
		/// The task has completed successfully.
		/// </summary>
		Completed,

		/// <summary>
		/// Canceled by the user or error occurred during the execution.
		/// </summary>
		Error,
	}
}
