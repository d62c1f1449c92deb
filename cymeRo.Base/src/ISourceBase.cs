using System.Collections.Generic;

namespace cymeRo.Base
{
	/// <summary>
	/// Base interface for devices
	/// </summary>
	/// <remarks>It's separate to avoid duplication between <see cref="IVideoSource"/> and
	/// gyroscopesensors, which each define different events (that conflict with each other)</remarks>
	public interface ISourceBase
	{
		string ModelName { get; }
		string ModelImageResourceName { get; }
		string DevicePath { get; }

		IEnumerable<IProperty> AllProperties { get; }
		/// <summary>
		/// Returns false when the value was not applied.
		/// </summary>
		bool SetProperty(IProperty property, object value);

		object GetProperty(IProperty property);

		/// <summary>
		/// Tells whether the property may be changed right now.
		/// </summary>
		bool IsPropertyEnabled(IProperty property);
	}
}
