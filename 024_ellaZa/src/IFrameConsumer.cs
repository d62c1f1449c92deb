using zalleLixDepthSensorCalibration;
using zalleLixMath;
using zalleLixSkeletonModels.Kinect2;

internal interface IFrameConsumer : FrameData
{
    void ConsumeFrame(IBitmapFrame frame);
}

internal interface IOrientationListener : FrameData
{
    void ConsumeOrientation(Quaternion orientation);
}

internal interface ISkeletonListener : FrameData
{
    void ConsumeSkeleton(K2SkeletonFrame skeleton);
}

internal interface IRotatedFrameListener : FrameData
{
    void ConsumeRotatedFrame(IBufferedFrame frame, VideoRotation rotation);
}
