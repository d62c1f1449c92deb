/*
 * Frame sink that also receives quaternion orientations.
 */
using zalleLixMath;

internal interface IOrientationSink : IFrameSink
{
    void ApplyOrientation(Quaternion orientation);
}
