using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair10<T0, T1>
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T0 first;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly T1 second;

	[DebuggerHidden]
	public Pair10(T0 first, T1 second)
	{
		this.first = first;
		this.second = second;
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
		Pair10<T0, T1> other = obj as Pair10<T0, T1>;
		if (this == other)
		{
			return true;
		}
		if (other != null && EqualityComparer<T0>.Default.Equals(first, other.first))
		{
			return EqualityComparer<T1>.Default.Equals(second, other.second);
		}
		return false;
	}

	[DebuggerHidden]
	public override int GetHashCode()
	{
		int hash = (802415201 + EqualityComparer<T0>.Default.GetHashCode(first)) * -1521134295;
		return hash + EqualityComparer<T1>.Default.GetHashCode(second);
	}

	[DebuggerHidden]
	public override string ToString()
	{
		string format = EncryptedResourceLoader.GetString(382331314);
		object[] args = new object[2]
		{
			(first != null) ? first.ToString() : null,
			(second != null) ? second.ToString() : null
		};
		return string.Format(null, format, args);
	}
}
