/*
 * Immutable pair of two values with value equality and hashing based on the default comparers of
 * both type arguments, plus a bracketed text form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair12<TFirst, TSecond>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TFirst first;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly TSecond second;

    [DebuggerHidden]
    public Pair12(TFirst first, TSecond second)
    {
        this.first = first;
        this.second = second;
    }

    public TFirst GetFirst()
    {
        return this.first;
    }

    public TSecond GetSecond()
    {
        return this.second;
    }

    [DebuggerHidden]
    public override bool Equals(object obj)
    {
        Pair12<TFirst, TSecond> other = obj as Pair12<TFirst, TSecond>;
        // With no operator defined, != here compares references, so comparing an instance with
        // itself short-circuits to true.
        if (this != other)
        {
            if (other != null && EqualityComparer<TFirst>.Default.Equals(this.first, other.first))
            {
                return EqualityComparer<TSecond>.Default.Equals(this.second, other.second);
            }
            return false;
        }
        return true;
    }

    [DebuggerHidden]
    public override int GetHashCode()
    {
        // Combines the two hashes with a fixed seed and multiplier, so order matters: a pair of a
        // and b usually hashes differently from b and a.
        return (-654510091 + EqualityComparer<TFirst>.Default.GetHashCode(this.first)) * -1521134295 + EqualityComparer<TSecond>.Default.GetHashCode(this.second);
    }

    [DebuggerHidden]
    public override string ToString()
    {
        // Null members are formatted as empty text because string.Format renders a null argument
        // as empty, so a pair of 1 and null prints "<1, >".
        TFirst firstValue = this.first;
        TSecond secondValue = this.second;
        string format = "<{0}, {1}>";
        object[] args = new object[]
        {
            (firstValue == null) ? null : firstValue.ToString(),
            (secondValue == null) ? null : secondValue.ToString()
        };
        return string.Format(null, format, args);
    }
}
