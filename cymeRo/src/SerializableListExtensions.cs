/*
 * Stores a list of IBinaryState items as an Int32 count followed by each item's own state,
 * rebuilds it in that order, and compares or hashes lists by content.
 */
using System.Collections.Generic;
using System.IO;

internal static class SerializableListExtensions
{
    public static void WriteAll<T>(this IList<T> list, BinaryWriter writer) where T : IBinaryState
    {
        writer.Write(list.Count);
        foreach (T item in list)
            item.SaveState(writer);
    }

    public static void ReadAll<T>(this IList<T> list, BinaryReader writer) where T : IBinaryState, new()
    {
        var count = writer.ReadInt32();
        if (count < 0)
            throw new InvalidFrameException();
        // The list is cleared only after the count passes the check, but an item failing to load
        // partway through leaves it partly filled.
        list.Clear();
        for (var i = 0; i < count; i++)
        {
            var item = new T();
            item.LoadState(writer);
            list.Add(item);
        }
    }

    public static bool ContentEquals<T>(this IList<T> list, IList<T> other) where T : IBinaryState
    {
        if (null == list || null == other)
            return (null == list || 0 == list.Count) && (null == other || 0 == other.Count);
        if (list.Count != other.Count)
            return false;
        for (var i = 0; i < list.Count; i++)
            if (!list[i].Equals(other[i]))
                return false;
        return true;
    }

    public static int XorHashCode<T>(this IList<T> list) where T : IBinaryState
    {
        if (null == list)
            return 0;
        var hash = 0;
        foreach (var item in list)
            hash ^= item.GetHashCode();
        return hash;
    }
}
