/*
 * Declares three darkening levels, None, Normal and High, numbered 0 to 2.
 */
using K4AdotNet.Sensor;

namespace cymeRo.Kinect4Azure
{
    enum Darkening
    {
        None = 0,
        Normal = 1,
        High = 2,
    }
}
