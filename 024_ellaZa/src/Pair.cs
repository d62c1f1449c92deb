/*
 * An immutable pair of values with value equality through each type's default comparer, a hash
 * that depends on item order, and a "first, second" text form in which null items print as empty.
 */
using System;
using System.Collections.Generic;

internal sealed class Pair<T0, T1>
{
	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T0 m_Item0;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly T1 m_Item1;

	[System.Diagnostics.DebuggerHidden]
	public Pair(T0 item0, T1 item1)
	{
		this.m_Item0 = item0;
		this.m_Item1 = item1;
	}

	public T0 GetFirst()
	{
		return this.m_Item0;
	}

	public T1 GetSecond()
	{
		return this.m_Item1;
	}

	[System.Diagnostics.DebuggerHidden]
	public override bool Equals(object obj)
	{
		var compare = obj as Pair<T0, T1>;

		return
			object.ReferenceEquals(this, compare) ||
			(compare != null &&
			 EqualityComparer<T0>.Default.Equals(this.m_Item0, compare.m_Item0) &&
			 EqualityComparer<T1>.Default.Equals(this.m_Item1, compare.m_Item1));
	}

	[System.Diagnostics.DebuggerHidden]
	public override int GetHashCode()
	{
		int hash = -1403047859;

		// The first item's hash is multiplied before the second is added, so Pair(a, b) and
		// Pair(b, a) usually hash differently; overflow wraps under the default unchecked
		// arithmetic.
		hash = (hash + EqualityComparer<T0>.Default.GetHashCode(this.m_Item0)) * -1521134295;
		hash = hash + EqualityComparer<T1>.Default.GetHashCode(this.m_Item1);

		return hash;
	}

	[System.Diagnostics.DebuggerHidden]
	public override string ToString()
	{
		var format = "{0}, {1}";
		object[] args = new object[2];
		args[0] = this.m_Item0 == null ? null : this.m_Item0.ToString();
		args[1] = this.m_Item1 == null ? null : this.m_Item1.ToString();
		return String.Format(null, format, args);
	}
}
