/*
 * Immutable two-value holder with value equality: two instances are equal when both components
 * match under their default comparers, with a hash and a formatted string consistent with that.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair3<T0, T1>
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 first;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 second;

	[DebuggerHidden]
	public Pair3(T0 firstValue, T1 secondValue)
	{
		first = firstValue;
		second = secondValue;
	}

	public T0 GetFirst()
	{
		return first;
	}

	public T1 GetSecond()
	{
		return second;
	}

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		Pair3<T0, T1> other = obj as Pair3<T0, T1>;
		// When obj is not this exact type, other is null, this check fails, and the null test
		// below returns false.
		if (this == other)
		{
			return true;
		}
		if (other != null && System.Collections.Generic.EqualityComparer<T0>.Default.Equals(first, other.first))
		{
			return System.Collections.Generic.EqualityComparer<T1>.Default.Equals(second, other.second);
		}
		return false;
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		// The seed-add then multiply-add mix means swapping the two values usually changes the
		// hash; null components hash as 0.
		return (2139557349 + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(first)) * -1521134295 + System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(second);
	}

	[DebuggerHidden]
	public override string ToString()
	{
		System.IFormatProvider provider = null;
		// The format string takes two placeholders, filled with each value's text.
		string format = EncryptedResourceLoader.GetString(382313893);
		object[] values = new object[2];
		// Null components are passed as null, which string.Format renders as empty text.
		string firstText;
		if (first != null)
		{
			firstText = first.ToString();
		}
		else
		{
			firstText = null;
		}
		values[0] = firstText;
		string secondText;
		if (second == null)
		{
			secondText = null;
		}
		else
		{
			secondText = second.ToString();
		}
		values[1] = secondText;
		return string.Format(provider, format, values);
	}
}
