namespace cymeRo.RigidBodyTracking
{
	/// <summary>
	/// A higher value means a better fit, so levels can be compared numerically.
	/// </summary>
	enum RigidBodyFitness : int
    {
		/// <summary>
		/// Maximum fitness level
		/// </summary>
		Perfect = 300,

		/// <summary>
		/// Acceptable fitness level
		/// </summary>
		Good = 200,

		Failed = 100
    }
}
