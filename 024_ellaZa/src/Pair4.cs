/*
 * An immutable pair of two values with value equality, a combined hash and a formatted string
 * form; its fields are hidden from the debugger's view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair4<T0, T1>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 first;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 second;

    [DebuggerHidden]
    public Pair4(T0 first, T1 second)
    {
        this.first = first;
        this.second = second;
    }

    public T0 First()
    {
        return this.first;
    }

    public T1 Second()
    {
        return this.second;
    }

    [DebuggerHidden]
    public override bool Equals(object obj)
    {
        Pair4<T0, T1> other = obj as Pair4<T0, T1>;
        // The same reference is equal at once. A null or differently typed object leaves other
        // null, so the result is false.
        if ((object)this == (object)other)
        {
            return true;
        }
        if (other != null && EqualityComparer<T0>.Default.Equals(this.first, other.first))
        {
            return EqualityComparer<T1>.Default.Equals(this.second, other.second);
        }
        return false;
    }

    [DebuggerHidden]
    public override int GetHashCode()
    {
        int num = 1189976055;
        // The seed and multiplier mix the first hash before the second is added, so swapping the
        // two values usually changes the hash.
        int num2 = (num + EqualityComparer<T0>.Default.GetHashCode(this.first)) * -1521134295;
        num2 += EqualityComparer<T1>.Default.GetHashCode(this.second);
        return num2;
    }

    [DebuggerHidden]
    public override string ToString()
    {
        IFormatProvider provider = null;
        string format = StringLookup.rd(-1322487126);
        object[] args = new object[2];
        T0 firstValue = this.first;
        // A null element is passed as a null argument, which string.Format writes as an empty
        // string.
        args[0] = firstValue != null ? firstValue.ToString() : null;
        T1 secondValue = this.second;
        args[1] = secondValue != null ? secondValue.ToString() : null;
        return string.Format(provider, format, args);
    }
}
