/*
 * Immutable pair of a row value and a column value with value equality, so two cells built from
 * equal parts match as dictionary or set keys. Equals and GetHashCode both use the default
 * comparers of T0 and T1, so equal cells always hash alike.
 */
using System;
using System.Collections.Generic;

internal sealed class Cell<T0, T1>
{
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T0 mRow;
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T1 mColumn;

    [System.Diagnostics.DebuggerHidden]
    public Cell(T0 row, T1 column)
    {
        mRow = row;
        mColumn = column;
    }

    public T0 Row { get { return mRow; } }
    public T1 Column { get { return mColumn; } }

    [System.Diagnostics.DebuggerHidden]
    public override bool Equals(object obj)
    {
        Cell<T0, T1> item = obj as Cell<T0, T1>;
        // The == here compares references because Cell defines no operator. When obj is not a
        // Cell, item is null and the null check below returns false.
        if (this == item) return true;
        return
            item != null &&
            EqualityComparer<T0>.Default.Equals(mRow, item.mRow) &&
            EqualityComparer<T1>.Default.Equals(mColumn, item.mColumn);
    }

    [System.Diagnostics.DebuggerHidden]
    public override int GetHashCode()
    {
        int hashCode = 525895676;
        // This mixes the row hash into the seed before adding the column hash. Swapping row and
        // column values therefore usually changes the result.
        hashCode = (hashCode + EqualityComparer<T0>.Default.GetHashCode(mRow)) * -1521134295;
        hashCode += EqualityComparer<T1>.Default.GetHashCode(mColumn);
        return hashCode;
    }

    [System.Diagnostics.DebuggerHidden]
    public override string ToString()
    {
        // A null format provider formats with the current culture; row 3 and column 5 give "<3,
        // 5>".
        return string.Format(null, "<{0}, {1}>", mRow, mColumn);
    }
}
