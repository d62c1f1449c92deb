/// <summary>
/// Decorates a device session so that each frame read first has its background subtracted into a
/// private scratch buffer. The inner session then reads from that buffer at the same offset. Every
/// other member is forwarded unchanged, except IsSensorReady, which returns false.
/// </summary>
sealed class ScratchBufferFrame : IDeviceSession, ISensorDevice
{
 readonly IDeviceSession session;

 readonly IBackgroundHolder colorDepthMask;

 readonly byte[] scratchBuffer;
 public ScratchBufferFrame(IDeviceSession session, IBackgroundHolder colorDepthMask)
 {
  this.session = session;

  this.colorDepthMask = colorDepthMask;

  // The buffer is sized from the background's primary buffer and reused on every read, so
  // overlapping reads would share it.
  scratchBuffer      = new byte[colorDepthMask.Background.primary.Length];
 }

 public bool IsSensorReady()
 {
  return false;
 }

 public SensorType GetSensorType()
 {
  return session.GetSensorType();
 }

 public FrameBuffer2 GetSessionState()
 {
  return session.GetSessionState();
 }

 public DeviceInfo4 GetDeviceInfo()
 {
  return session.GetDeviceInfo();
 }

 public ByteBlock GetSensorFormat()
 {
  return session.GetSensorFormat();
 }

 public int ReadFrameData(byte[] src, int offset, byte[] dst)
 {
  colorDepthMask.SubtractBackground(src, offset, scratchBuffer);

  return this.session.ReadFrameData(scratchBuffer, offset, dst);
 }
}
