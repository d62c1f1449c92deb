/*
 * Immutable pair with value equality. Two pairs are equal when both members match under the
 * default equality comparers, and the hash combines both members' hashes, so equal pairs hash
 * alike.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair8<T0, T1>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 first;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 second;

    [DebuggerHidden]
    public Pair8(T0 first, T1 second)
    {
        this.first = first;
        this.second = second;
    }

    public T0 GetFirst()
    {
        return this.first;
    }

    public T1 GetSecond()
    {
        return this.second;
    }

    [DebuggerHidden]
    public override bool Equals(object obj)
    {
        Pair8<T0, T1> other = obj as Pair8<T0, T1>;

        // A pair equals itself without comparing its members.
        if (this == other)
        {
            return true;
        }

        // A null or non-pair argument fails here; null members compare equal to each other through
        // the default comparers.
        if (other != null && EqualityComparer<T0>.Default.Equals(this.first, other.first))
        {
            return EqualityComparer<T1>.Default.Equals(this.second, other.second);
        }

        return false;
    }

    [DebuggerHidden]
    public override int GetHashCode()
    {
        return (-654510091 + EqualityComparer<T0>.Default.GetHashCode(this.first)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this.second);
    }

    [DebuggerHidden]
    public override string ToString()
    {
        string format = EncryptedResourceLoader.GetString(382313759);
        var args = new object[2];

        T0 firstValue = this.first;
        // Null members are passed to the format as null arguments instead of having ToString
        // called on them.
        args[0] = firstValue == null ? null : firstValue.ToString();

        T1 secondValue = this.second;
        args[1] = secondValue == null ? null : secondValue.ToString();

        return string.Format(null, format, args);
    }
}
