/*
 * Builds per-frame luminance statistics for the color channels of a recording and checks whether
 * they are usable. For each color entry it decodes the streams through a CodecResolver, pairing
 * them with the actor map by the same indices, and reads each codec's statistics. Callers can then
 * validate the series and run pulse detection on one of them.
 */
using System.Collections.Generic;

using cytaRia.Imaging;

static class LuminanceHelper
{
 public static IReadOnlyList<IFrameStatistics> GetChannelSamples(IRecordingInfo first, IFrameListProvider actorMap) => GetChannelSamples(first, actorMap, null);

 /// <summary>
 /// Returns null when no color stream exists at that index.
 /// </summary>
 public static IFrameStatistics GetFirstSample(IRecordingInfo first, IFrameListProvider actorMap, int index)
 {
  var result = GetChannelSamples(first, actorMap, index);

  return result.Count > 0 ? result[0] : null;
 }

 /// <summary>
 /// The actor map must mirror the recording's layout: entry i, child j is paired with frame list
 /// item j of recording entry i. A non-null index keeps only stream j of each color entry, so
 /// several color entries can still produce several results.
 /// </summary>
 static IReadOnlyList<IFrameStatistics> GetChannelSamples(IRecordingInfo first, IFrameListProvider actorMap, int? index)
 {
  var codecResolver = new CodecResolver(new ImagingFactory());

  var         result          = new List<IFrameStatistics>();

  for(var i = 0; i < first.GetFrameEntries().Count; i++)
  {
   var mode = first.GetFrameEntries()[i];

   if(mode.GetFrameInfo() == SensorType.Color)
   {
    for(var j = 0; j < mode.GetFrameList().Count; j++)
    {
     if(index == null || index.Value == j)
     {
      var codec        = codecResolver.Create(mode.GetFrameList()[j], actorMap.GetFrameList()[i].GetChildren()[j]);

      result.Add(((IFrameStream)codec).GetStatistics());
     }
    }
   }
  }

  return result.AsReadOnly();
 }

 /// <summary>
 /// An empty list returns true.
 /// </summary>
 public static bool AreAllValid(IReadOnlyList<IFrameStatistics> luminanceSeries, int min)
 {
  foreach(var series in luminanceSeries)
  {
   if(!IsValidSample(series, min))
    return false;
  }

  return true;
 }

 public static bool IsValidSample(IFrameStatistics series, int min)
 {
  var luminanceSeries = series.GetLuminanceByFrame();

  if(luminanceSeries == null)
   return false;

  // The bound is min - 1, so with min 5 a series of 4 values still passes.
  if(luminanceSeries.Length < min - 1)
   return false;

  return true;
 }

 /// <summary>
 /// Every luminance value is added with its frame index over the range 0 to Length - 1. The filled
 /// data is then passed to the periodic pulse detector along with the idle threshold.
 /// </summary>
 public static FlashDetector ComputeThreshold(IFrameStatistics series, double idleLumThreshold)
 {
  var luminanceSeries = series.GetLuminanceByFrame();

  var luminanceData = new LuminanceData(0, luminanceSeries.Length - 1);

  for(var i = 0; i < luminanceData.FramesCount; i++)
   luminanceData.Add(luminanceSeries[i], i);

  return PeriodicPulseDetector.DetectPulses(luminanceData, idleLumThreshold);
 }
}
