/*
 * Keeps a named stored value and, for enumeration properties, maps it back onto one of the
 * property's allowed values.
 */
using System;
using cymeRo.Base;

namespace cymeRo.Recorder
{
	public class PropertySettings
	{
		public string Name
		{
			get;
			set;
		}

		public object Value
		{
			get;
			set;
		}

		public object GetPropertyValue(IProperty property)
		{
			var enumProp = property as IEnumerationProperty;
			if (enumProp != null)
			{
				return GetPropertyValue(enumProp);
			}

			return Value;
		}

		private object GetPropertyValue(IEnumerationProperty enumProp)
		{
			if (Value == null)
			{
				return null;
			}

			Type valueType = Value.GetType();
			foreach (object val in enumProp.AllValues)
			{
				if (Equals(val, Value))
				{
					return Value;
				}

				Type valType = val.GetType();
				if (valType.IsEnum)
				{
					try
					{
						// Each enum entry is converted to the stored value's type, so a stored int
						// 2 matches the entry whose number is 2, and that entry is returned
						// instead of the int.
						var convertedVal = Convert.ChangeType(val, valueType);
						if (Equals(convertedVal, Value))
						{
							return val;
						}
					}
					catch (InvalidCastException)
					{
					}
				}
			}

			// If no allowed value matches, or a conversion throws InvalidCastException, the stored
			// value is returned unchanged.
			return Value;
		}
	}

}
