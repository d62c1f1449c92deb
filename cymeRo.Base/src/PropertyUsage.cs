using System;

namespace cymeRo.Base
{
	/// <summary>
	/// Represents the usage flags of a property.
	/// </summary>
	[Flags]
	public enum PropertyUsage
	{
		/// <summary>
		/// The property is local. Its influence is limited to the device it's attached to.
		/// Examples: exposure time.
		/// </summary>
		/// <remarks>
		/// This flag is mutually exclusive with <see cref="PropertyUsage.Global"/>.
		/// </remarks>
		Local = 1,

		/// <summary>
		/// The property is global. It may affect other devices.
		/// </summary>
		/// <remarks>
		/// This flag is mutually exclusive with <see cref="PropertyUsage.Local"/>.
		/// </remarks>
		Global = 2,

		/// <summary>
		/// The property can be accessed any time without restrictions.
		/// </summary>
		/// <remarks>
		/// If a property has this flag then it should also have <see cref="PropertyUsage.Local"/> flag.
		/// The non-default value of the property may also cause a warning message.
		/// </remarks>
		EasilyAccessible = 4,

		/// <summary>
		/// The property's value is not to be saved in a recording.
		/// </summary>
		NotPersistent = 8,

		/// <summary>
		/// The property serves camera calibration.
		/// </summary>
		Calibration = 16,

		/// <summary>
		/// The property is for advanced use, apart from the everyday settings.
		/// </summary>
		Advanced = 32
	}
}
