/*
 * Holds actor height records and take records for a skeleton model, serializes them to and from a
 * binary byte array, and compares sets by their actor heights.
 */
using System.Collections.Generic;
using System.IO;

using zalleLixSkeletonModels;

using cytaRia;

sealed class SkeletonDataSet : ISkeletonDataSource
{
 List<ActorHeightData> actorHeights;

 List<TakeData> takes;

 public SkeletonDataSet()
 {
  actorHeights = new List<ActorHeightData>();

  takes                 = new List<TakeData>();
 }


 public IReadOnlyList<ActorHeightData> GetActorHeights() => actorHeights;

 /// <summary>
 /// Appends without clearing or checking for duplicates.
 /// </summary>
 public void AddActorHeights(IEnumerable<ActorHeightData> userActorData)
 {
  foreach(var userData in userActorData)
   actorHeights.Add(userData);
 }

 public IReadOnlyList<TakeData> GetTakes() => takes;

 public void AddTakes(IEnumerable<TakeData> takeData)
 {
  foreach(var item in takeData)
   takes.Add(item);
 }

 /// <summary>
 /// Writes a count followed by items, first for heights and then for takes. Deserialize reads in
 /// this same order.
 /// </summary>
 public byte[] Serialize()
 {
  var writer = MemoryStreamBag.AquireWriter();

  writer.Write(GetActorHeights().Count);

  foreach(var item in GetActorHeights())
   writer.Write(item);

  writer.Write(GetTakes().Count);

  foreach(var item in GetTakes())
   writer.Write(item);

  return MemoryStreamBag.Release(writer);
 }

 /// <summary>
 /// Appends to the existing lists rather than replacing them.
 /// </summary>
 public void Deserialize(byte[] bytes)
 {
  using(var ms = new MemoryStream(bytes))
  using(var reader = new BinaryReader(ms, MemoryStreamBag.DefaultEncoding, true))
  {
   var count = reader.ReadInt32();

   for(var i = 0; i < count; i++)
    actorHeights.Add(reader.ReadActorHeightData());

   // A stream that ends right after the heights is read with no takes, so data written before
   // takes were added still loads.
   if(ms.Position >= ms.Length) //Support for formats before TakeData existed
    return;

   {
    var takeStackcount = reader.ReadInt32();

    for(var i = 0; i < takeStackcount; i++)
     takes.Add(reader.ReadTakeData());
   }
  }
 }

 /// <summary>
 /// Only actor heights are compared, in order; takes do not affect equality.
 /// </summary>
 public override bool Equals(object obj)
 {
  var other = obj as SkeletonDataSet;

  if(other == null)
   return false;

  var osd = other.GetActorHeights();

  if(osd.Count != actorHeights.Count)
   return false;

  for(var i = 0; i < actorHeights.Count; i++)
  {
   if(!actorHeights[i].Equals(osd[i]))
    return false;
  }

  return true;
 }

 /// <summary>
 /// XOR over the height hashes ignores order and matches Equals in also ignoring takes. An empty
 /// set hashes to 0.
 /// </summary>
 public override int GetHashCode()
 {
  if(actorHeights.Count == 0)
   return 0;

  var result = actorHeights[0].GetHashCode();

  for(var i = 1; i < actorHeights.Count; i++)
   result ^= actorHeights[i].GetHashCode();

  return result;
 }
}
