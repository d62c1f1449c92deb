/*
 * Frame sink that also accepts buffered depth frames together with a video rotation.
 */
using zalleLixDepthSensorCalibration;

internal interface IDepthFrameSink : IFrameSink
{
    void PushFrame(IBufferedFrameSource frame, VideoRotation rotation);
}
