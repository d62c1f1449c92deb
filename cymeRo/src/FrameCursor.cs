/*
 * Steps through an inclusive range of frame indices in a frame source and reads frames through a
 * DeviceInfo2 built from that source. Open builds the cursor, MoveNext advances it and checks that
 * each frame is available, and Dispose disposes the underlying source.
 */
using System;

sealed class FrameCursor : IDisposable
{
 public int ReadFrame(Action<byte[], int, int> callback) => deviceInfo.Read(callback);
 readonly IFrameSource frameSource;

 readonly DeviceInfo2 deviceInfo;

 readonly int frameCount, startIndex, endIndex; int currentIndex;

 /// <summary>
 /// The cursor starts one before startFrame, so the first MoveNext lands on startFrame. The count
 /// is inclusive: frames 10 to 19 give 10.
 /// </summary>
 FrameCursor(IFrameSource depthStream, DeviceInfo2 source, int startFrame, int endFrame)
 {
  frameSource = depthStream;
  deviceInfo = source;

  SetCurrentFrameIndex(startFrame - 1);

  startIndex   = startFrame;
  endIndex     = endFrame;
  frameCount   = endIndex - startIndex + 1;
 }


 /// <summary>
 /// Returns null when DeviceInfo2 cannot be created. With no maxFrame, the range ends at the
 /// source's last frame, FrameCount - 1.
 /// </summary>
 public static FrameCursor Open(IFrameSource depthStream, int startFrame, int? maxFrame)
 {
  var frames = DeviceInfo2.Create(depthStream);

  if(frames != null)
   return new FrameCursor(depthStream, frames, startFrame, maxFrame ?? depthStream.FrameCount - 1);

  return null;
 }

 public IResolutionInfo GetFrameBuffer() => deviceInfo.Info();

 public int FrameCount => frameCount;

 public int GetStartIndex() => startIndex;

 public int GetEndIndex() => endIndex;

 public int GetCurrentIndex() => currentIndex;
 void SetCurrentFrameIndex(int index) => currentIndex = index;

 /// <summary>
 /// The index is advanced before the range check, so each call past the end keeps incrementing it.
 /// A frame inside the range that the source reports as unavailable throws instead of returning
 /// false.
 /// </summary>
 public bool MoveNext()
 {
  int currentFrame = GetCurrentIndex() + 1;

  SetCurrentFrameIndex(currentFrame);

  if(currentFrame > endIndex)
   return false;

  if(!frameSource.IsFrameAvailable(GetCurrentIndex()))
   throw new InvalidFrameException(string.Format(EncryptedResourceLoader.GetString(382290458), GetCurrentIndex()));

  return true;
 }

 public void Dispose()
 {
  frameSource.Dispose();
 }
}
