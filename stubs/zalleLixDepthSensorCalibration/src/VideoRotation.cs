// Stand-in: replaces VideoRotation of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from its callers.
namespace zalleLixDepthSensorCalibration
{
    /// <summary>
    /// How a sensor is turned, in degrees: the numeric value is the angle, which callers read as
    /// a screen's RotationDegrees.
    /// </summary>
    public enum VideoRotation
    {
        None = 0,
        Angle90 = 90,
        Angle180 = 180,
        Angle270 = 270
    }
}
