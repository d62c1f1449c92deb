/*
 * Holds two values as an immutable pair with value equality over both components; ToString labels
 * them as an image and an error.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair2<T0, T1>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 first;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 second;

    [DebuggerHidden]
    public Pair2(T0 image, T1 error)
    {
        this.first = image;
        this.second = error;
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
    public override bool Equals(object? obj)
    {
        Pair2<T0, T1>? other = obj as Pair2<T0, T1>;
        // This class has no == overload, so this is a reference check; a null or differently typed
        // argument falls through to false.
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
        int hash = 1483784242;
        // Mixes the first hash with a multiplier before adding the second, so swapping two values
        // of the same type usually changes the result.
        hash = (hash + EqualityComparer<T0>.Default.GetHashCode(first)) * -1521134295;
        return hash + EqualityComparer<T1>.Default.GetHashCode(second);
    }
    [DebuggerHidden]
    public override string ToString()
    {
        return $"Image={first}, Error={second}";
    }
}
