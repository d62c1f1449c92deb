/*
 * Frame sink that also accepts Kinect 2 skeleton frames.
 */
using zalleLixSkeletonModels.Kinect2;

internal interface ISkeletonFrameSink : IFrameSink
{
    void PushSkeletonFrame(K2SkeletonFrame frame);
}
