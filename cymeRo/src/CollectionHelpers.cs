/*
 * Provides argument-checked helpers for arrays and lists. Each one throws ArgumentNullException on
 * a null collection rather than treating it as empty, then answers a first-element, non-empty or
 * byte-equality question.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A class containing several helper functions.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
internal static class CollectionHelpers
{
    internal static T ArrayFirstOrDefault<T>(T[] a_aValidArray)
    {
        if (a_aValidArray == null)
            throw new ArgumentNullException();
        // An empty array yields default(T), for example 0 for int or null for a reference type.
        return a_aValidArray.Length == 0 ? default(T) : a_aValidArray[0];
    }

    internal static bool BytesEqual(byte[] a_array, byte[] a_otherArray)
    {
        if (a_array == null || a_otherArray == null)
            throw new ArgumentNullException();
        // The same reference is equal without a scan. Otherwise lengths must match, and the scan
        // stops at the first differing byte: {1,2,3} and {1,2,4} fail at index 2.
        if (a_array == a_otherArray)
            return true;
        if (a_array.Length != a_otherArray.Length)
            return false;
        for (int i = 0; i < a_array.Length; i++)
        {
            if (a_array[i] != a_otherArray[i])
                return false;
        }
        return true;
    }

    internal static bool ListHasItems<T>(List<T> a_list)
    {
        if (a_list == null)
            throw new ArgumentNullException();
        return a_list.Count != 0;
    }

    internal static T ListFirstOrDefault<T>(List<T> a_colList)
    {
        if (a_colList == null)
            throw new ArgumentNullException();
        return a_colList.Count > 0 ? a_colList[0] : default(T);
    }

    internal static bool ArrayHasItems<T>(T[] a_array)
    {
        if (a_array == null)
            throw new ArgumentNullException();
        return a_array.Length != 0;
    }
}
