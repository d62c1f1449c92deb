/// <summary>
/// Sensor device that also reports its session state as a FrameBuffer2.
/// </summary>
internal interface IDeviceSession : ISensorDevice
{
    FrameBuffer2 GetSessionState();
}
