/*
 * One IMU sample: a timestamp, raw accelerometer and gyro counts, and their calibrated, scaled
 * values.
 */
using System;

using zalleLixMath;

namespace cymeRo.JoyCon.Internals
{
    internal struct AccGyroData
    {
        public TimeSpan TimeStamp;

        public Vector3d Acc;
        public Point3d AccRaw;

        public Vector3d Gyro;
        public Point3d GyroRaw;
    }
}
