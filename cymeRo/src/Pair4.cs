/*
 * An immutable pair with value equality. Two pairs are equal when both components match under
 * their type's default equality comparer. The hash code mixes both component hashes, so equal
 * pairs hash alike.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair4<T0, T1>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 first;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 second;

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
        Pair4<T0, T1> other = obj as Pair4<T0, T1>;
        // Reference identity short-circuits, a null or differently typed object fails, and
        // otherwise both components are compared.
        return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this.first, other.first) && EqualityComparer<T1>.Default.Equals(this.second, other.second));
    }

    [DebuggerHidden]
    public override int GetHashCode()
    {
        // The first hash is offset by a constant and multiplied before the second is added, so
        // swapping components usually changes the result.
        return (1321775914 + EqualityComparer<T0>.Default.GetHashCode(this.first)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this.second);
    }

    [DebuggerHidden]
    public override string ToString()
    {
        object[] values = new object[2];
        T0 firstValue = this.first;
        // Null components become null entries in the format arguments instead of throwing.
        values[0] = ((firstValue != null) ? firstValue.ToString() : null);
        T1 secondValue = this.second;
        values[1] = ((secondValue != null) ? secondValue.ToString() : null);
        // The format string is fetched from a resource by numeric id.
        return string.Format(null, EncryptedResourceLoader.GetString(382310649), values);
    }

    [DebuggerHidden]
    public Pair4(T0 first, T1 second)
    {
        this.first = first;
        this.second = second;
    }
}
