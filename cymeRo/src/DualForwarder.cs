/// <summary>
/// Forwards each depth frame to two sinks, passing the same source and rotation to sink1 and then
/// sink2, so an exception from the first sink stops the second from receiving that frame.
/// </summary>
internal sealed class DualForwarder : IDepthFrameSink, IFrameSink
{
    private readonly IDepthFrameSink first;
    private readonly IDepthFrameSink second;

    public DualForwarder(IDepthFrameSink sink1, IDepthFrameSink sink2)
    {
        first = sink1;
        second = sink2;
    }

    public void PushFrame(IBufferedFrameSource source, zalleLixDepthSensorCalibration.VideoRotation rotation)
    {
        first.PushFrame(source, rotation);
        second.PushFrame(source, rotation);
    }
}
