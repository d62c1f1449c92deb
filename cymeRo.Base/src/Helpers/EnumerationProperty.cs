/*
 * Validates and formats values of a property limited to a fixed set of values, looking each one up
 * in a map built once from parallel value and name arrays.
 */
using System.Collections.Generic;

namespace cymeRo.Base.Helpers
{
	/// <summary>
	/// Represents an enumeration property.
	/// </summary>
	public sealed class EnumerationProperty : Property, IEnumerationProperty
	{
		private readonly IDictionary<object, string> valueToNameMap;

		public IEnumerable<object> AllValues { get; private set; }

		public EnumerationProperty(string name, object defaultValue,
			object[] allValues, string[] valuesNames,
			IBooleanProperty autoModeProperty = null,
			PropertyUsage usage = PropertyUsage.Local) : base(name, defaultValue, autoModeProperty, usage)
		{
			AllValues = allValues;

			// Values pair with names by index, so valuesNames needs at least as many items as
			// allValues; a repeated value keeps the name given last.
			valueToNameMap = new Dictionary<object, string>();
			for (int i = 0; i < allValues.Length; i++)
				valueToNameMap[allValues[i]] = valuesNames[i];
		}

		public override bool IsValueCorrect(object value)
		{
			// Null is handled before the lookup, because dictionary lookups throw on a null key.
			if (value == null)
				return false;

			string name;
			return valueToNameMap.TryGetValue(value, out name);
		}

		public override string FormatValue(object value)
		{
			if (value == null)
				return string.Empty;

			string name;
			if (valueToNameMap.TryGetValue(value, out name))
				return name;

			return value.ToString();
		}
	}
}
