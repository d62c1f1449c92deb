using System.Collections.Generic;

namespace cymeRo.Base
{
	/// <summary>
	/// Represents an enumeration property.
	/// </summary>
	public interface IEnumerationProperty : IProperty
	{
		/// <summary>
		/// Enumerates the possible values of the property.
		/// </summary>
		IEnumerable<object> AllValues { get; }
	}
}
