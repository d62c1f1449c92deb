/*
 * Argument guard that returns the value unchanged so it can be used inline in constructor chains.
 */
using System;
using System.Diagnostics.Contracts;

namespace libfreenect2Net.Internals
{
	internal static class Checks
	{
		public static int IsPositive(int value, string paramName)
		{
			// Zero is rejected along with negative values.
			if (value <= 0)
			{
				throw new ArgumentOutOfRangeException(paramName, "Expecting positive value");
			}

			return value;
		}
	}
}
