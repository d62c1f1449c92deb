namespace cymeRo.Base
{
	/// <summary>
	/// Represents a "range" property consisting of integers with minimum, maximum, step and a "default" value.
	/// </summary>
	public interface IRangeProperty : IProperty
	{
		/// <summary>
		/// The minimum value.
		/// </summary>
		int MinValue { get; }

		/// <summary>
		/// The maximum value.
		/// </summary>
		int MaxValue { get; }

		/// <summary>
		/// The step between values.
		/// </summary>
		int Step { get; }
	}
}
