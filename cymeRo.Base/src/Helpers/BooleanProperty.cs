using System;

namespace cymeRo.Base.Helpers
{
	/// <summary>
	/// Represents a property of true/false values.
	/// </summary>
	public sealed class BooleanProperty : Property, IBooleanProperty
	{
		public BooleanProperty(string name, bool defaultValue,
			IBooleanProperty autoModeProperty = null,
			PropertyUsage usage = PropertyUsage.Local) : base(name, defaultValue, autoModeProperty, usage)
		{
		}

		public static bool TryCastValue(object untypedValue, out bool typedValue)
		{
			try
			{
				// Convert.ToBoolean accepts bool, numbers (nonzero is true) and "True"/"False"
				// text. Null converts to false and counts as valid.
				typedValue = Convert.ToBoolean(untypedValue);
				return true;
			}
			catch (FormatException)
			{
				typedValue = false;
				return false;
			}
			catch (InvalidCastException)
			{
				typedValue = false;
				return false;
			}
		}

		public override bool IsValueCorrect(object value)
		{
			bool typedValue;
			return TryCastValue(value, out typedValue);
		}

		public override string FormatValue(object value)
		{
			bool typedValue;
			// Returns the text of the converted bool; a value that cannot be converted keeps its own text.
			if (!TryCastValue(value, out typedValue))
				return value.ToString();
			return typedValue.ToString();
		}
	}
}
