using System.Collections.Generic;
using System.IO;

internal static class ListSerializationExtensions
{
  /// <summary>
  /// Writes an int count followed by each item, which is the layout ReadAll expects.
  /// </summary>
  public static void WriteAll<T>(
    this IList<T> list,
    BinaryWriter bw)
    where T : IBinaryPersistable
  {
    bw.Write(list.Count);
    foreach (var item in list)
    {
      item.Serialize(bw);
    }
  }

  public static void ReadAll<T>(
    this IList<T> list,
    BinaryReader br)
    where T : IBinaryPersistable, new()
  {
    var count = br.ReadInt32();
    // A negative count can only come from corrupt input, so it fails before the list is cleared.
    if (count < 0)
    {
      throw new CorruptDataException();
    }

    // The list is replaced, not appended to.
    list.Clear();

    for (int i = 0; i < count; i++)
    {
      var item = new T();
      item.Deserialize(br);
      list.Add(item);
    }
  }
  public static bool SequenceEqualItems<T>(this IList<T> listA, IList<T> listB) where T : IBinaryPersistable
  {
    if (listA == null || listB == null)
    {
      // Null and empty lists compare as equal to each other.
      return (listA == null || listA.Count == 0) && (listB == null || listB.Count == 0);
    }

    if (listA.Count != listB.Count)
    {
      return false;
    }
    for (int i = 0; i < listA.Count; i++)
    {
      if (!listA[i].Equals(listB[i]))
      {
        return false;
      }
    }
    return true;
  }
  public static int GetItemsHash<T>(this IList<T> list)
    where T : IBinaryPersistable
  {
    if (list == null)
    {
      return 0;
    }
    int hashCode = 0;
    foreach (var item in list)
    {
      // XOR ignores order, so lists with the same items in a different order hash alike; equal
      // lists still hash equally.
      hashCode ^= item.GetHashCode();
    }
    return hashCode;
  }
}
