namespace cymeRo.Base.GyroSource
{
	/// <summary>
	/// Represents the status of a gyroscopic sensor.
	/// </summary>
	public enum GyroSourceStatus
	{
		/// <summary>
		/// Unknown status.
		/// </summary>
		Unknown,

		/// <summary>
		/// Ready to operate.
		/// </summary>
		Ready,

		/// <summary>
		/// Actively working.
		/// </summary>
		Tracking,

		/// <summary>
		/// Error occured.
		/// </summary>
		Error
	}
}
