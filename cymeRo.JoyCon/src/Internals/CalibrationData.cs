/*
 * Holds the IMU calibration points read from the controller's SPI flash, and can be serialised
 * through DataContract. IsValid decides whether the user block is kept or the factory block is
 * read instead, and whether offsets are applied at all.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

using zalleLixMath;

namespace cymeRo.JoyCon.Internals
{
    [DataContract]
    internal struct CalibrationData
    {
        /// <summary>
        /// Largest accepted gyro origin magnitude on each axis, in raw counts.
        /// </summary>
        private const int MAX_OFFSET = 100;

        [DataMember]
        public Point3d AccOrigin;

        [DataMember]
        public Point3d AccCoeff;

        [DataMember]
        public Point3d AccHorizontalOffset;

        [DataMember]
        public Point3d GyroOrigin;

        [DataMember]
        public Point3d GyroCoeff;

        public bool IsValid
        {
            // Fails when the three gyro origins add up to -3 (for example each axis raw 0xFFFF,
            // read as -1) or when any axis is beyond ±100. Accelerometer fields are not checked.
            get { return GyroOrigin.X + GyroOrigin.Y + GyroOrigin.Z != -3 && Math.Abs(GyroOrigin.X) <= MAX_OFFSET && Math.Abs(GyroOrigin.Y) <= MAX_OFFSET && Math.Abs(GyroOrigin.Z) <= MAX_OFFSET; }
        }

        /// <summary>
        /// Multi-line text used when tracing the calibration read in Attach.
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();
            result.AppendLine($"{nameof(AccOrigin)}: {AccOrigin}");
            result.AppendLine($"{nameof(AccCoeff)}: {AccCoeff}");
            result.AppendLine($"{nameof(AccHorizontalOffset)}: {AccHorizontalOffset}");
            result.AppendLine($"{nameof(GyroOrigin)}: {GyroOrigin}");
            result.Append($"{nameof(GyroCoeff)}: {GyroCoeff}");

            return result.ToString();
        }
    }
}
