namespace cymeRo.Base
{
	/// <summary>
	/// Represents battery level.
	/// </summary>
	public enum BatteryLevel
	{
		/// <summary>
		/// Battery level not known.
		/// </summary>
		Unknown = -1,

		/// <summary>
		/// The minimal battery level is zero.
		/// </summary>
		Min = 0,

		/// <summary>
		/// The battery level is zero.
		/// </summary>
		Zero = 0,

		/// <summary>
		/// The battery level is one (from zero to five).
		/// </summary>
		One = 1,

		/// <summary>
		/// The battery level is two (from zero to five).
		/// </summary>
		Two = 2,

		/// <summary>
		/// The battery level is three (from zero to five).
		/// </summary>
		Three = 3,

		/// <summary>
		/// The battery level is four (from zero to five).
		/// </summary>
		Four = 4,

		/// <summary>
		/// The battery level is five (from zero to five).
		/// </summary>
		Five = 5,

		/// <summary>
		/// The maximum battery level is five.
		/// </summary>
		Max = 5,

		/// <summary>
		/// The battery is charging.
		/// </summary>
		Charging = 255
	}
}
