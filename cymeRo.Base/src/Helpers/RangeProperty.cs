/*
 * Accepts an integer property value only when it converts to an int inside MinValue..MaxValue and
 * on the step grid.
 */
using System;

namespace cymeRo.Base.Helpers
{
	/// <summary>
	/// Represents a "range" property consisting of integers with minimum, maximum, step and default value.
	/// </summary>
	public sealed class RangeProperty : Property, IRangeProperty
	{
		public int MinValue { get; private set; }
		public int MaxValue { get; private set; }
		public int Step { get; private set; }

		public RangeProperty(string name, int defaultValue,
			int minValue = 0, int maxValue = 255, int step = 1,
			IBooleanProperty autoModeProperty = null,
			PropertyUsage usage = PropertyUsage.Local) : base(name, defaultValue, autoModeProperty, usage)
		{
			this.MinValue = minValue;
			this.MaxValue = maxValue;
			this.Step = step;
		}

		public static bool TryCastValue(object untypedValue, out int typedValue)
		{
			// Preset to zero so that a failed conversion leaves 0 in the out value.
			typedValue = default(int);
			try
			{
				typedValue = Convert.ToInt32(untypedValue);
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
			catch (InvalidCastException)
			{
				return false;
			}
			catch (OverflowException)
			{
				return false;
			}
		}

		public override bool IsValueCorrect(object value)
		{
			int typedValue;
			if (!TryCastValue(value, out typedValue))
				return false;

			// The step counts from MinValue: with min 1, max 9 and step 2, the value 5 passes
			// because (5-1)%2 is 0, while 4 fails.
			return MinValue <= typedValue && typedValue <= MaxValue && ((typedValue - MinValue) % Step) == 0;
		}

		public override string FormatValue(object value)
		{
			int typedValue;
			// The conversion result is ignored, so a value that cannot be converted is displayed
			// as 0.
			TryCastValue(value, out typedValue);
			return typedValue.ToString();
		}
	}
}
