namespace cymeRo.Base
{
	/// <summary>
	/// Represents a property of a device.
	/// </summary>
	public interface IProperty
	{
		/// <summary>
		/// The human-redable name of the property.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// The property's default value.
		/// </summary>
		object DefaultValue { get; }

		/// <summary>
		/// The property's usage.
		/// </summary>
		PropertyUsage Usage { get; }

		/// <summary>
		/// Another property that switches this one into "auto" mode (or null if absent).
		/// </summary>
		IBooleanProperty AutoModeProperty { get; }

		/// <summary>
		/// Checks whether a value is a correct value for the property (and should be accepted).
		/// </summary>
		/// <param name="value">The value to check.</param>
		/// <returns><c>true</c> if the value is correct and should be accepted.</returns>
		bool IsValueCorrect(object value);

		/// <summary>
		/// Formats the property's value for user display.
		/// </summary>
		/// <param name="value">The property's value to be formatted for user display.</param>
		/// <returns>The formatted string representation of the property's value for user display.</returns>
		string FormatValue(object value);
	}
}
