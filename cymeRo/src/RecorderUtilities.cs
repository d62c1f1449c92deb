/*
 * Helpers for the recording pipeline: moving refreshed items between concurrent queues, joining a
 * worker thread and clearing its reference, and scaling a buffer depth down for high-resolution
 * video modes.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

using cymeRo.Base.VideoSource;

static class RecorderUtilities
{
 /// <summary>
 /// Runs until TryDequeue fails, so items enqueued on the source during the drain are moved too.
 /// Each item is refreshed before the target sees it.
 /// </summary>
 public static void DrainInto<T>(this ConcurrentQueue<T> source, ConcurrentQueue<T> target) where T : IRefreshable2
 {
  T item;

  while(source.TryDequeue(out item))
  {
   item.Refresh();

   target.Enqueue(item);
  }
 }

 internal static void StopThread(ref Thread thread)
 {
  if(thread == null)
   return;

  // Join on an unstarted thread would throw, so only a thread that was started is waited for. The
  // wait has no timeout.
  if(thread.ThreadState != ThreadState.Unstarted)
   thread.Join();

  thread = null;
 }

 /// <summary>
 /// Uses the larger pixel count of the first mode's two channels. Above 1080p the depth is divided
 /// by 4, above 720p by 2, and the result is at least 1. For example, depth 10 at 4K gives 2, and
 /// depth 3 above 1080p gives 0, which is raised to 1.
 /// </summary>
 public static int ComputeBufferDepth(int depth, CompoundVideoMode mode)
 {
  if(depth <= 0)
   throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382324237));

  var primaryPixels = mode[0].PrimaryChannelDescriptor.Resolution.TotalPixels;

  var secondary = mode[0].SecondaryChannelDescriptor;

  var secondaryPixels = secondary == null ? 0 : secondary.Resolution.TotalPixels;

  var maxPixels = Math.Max(primaryPixels, secondaryPixels);

  int result;

  if(maxPixels > VideoResolution.HD1080.TotalPixels)
   result = depth / 4;
  else if(maxPixels > VideoResolution.HD720.TotalPixels)
   result = depth / 2;
  else
   result = depth;

  return Math.Max(1, result);
 }
}
