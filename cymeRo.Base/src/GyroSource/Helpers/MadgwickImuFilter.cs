using System;

namespace cymeRo.Base.GyroSource.Helpers
{
    /// <summary>
    /// Madgwick's gradient-descent orientation filter (gyroscope and accelerometer): integrates
    /// the angular velocity and pulls the estimate towards the gravity direction the
    /// accelerometer sees, by Beta rad/s at most. Gyroscope in rad/s, accelerometer in any unit.
    /// </summary>
    public sealed class MadgwickImuFilter : IImuFilter
    {
        private readonly double beta;
        private TimeSpan? lastMoment;
        private double q0 = 1, q1, q2, q3;

        public MadgwickImuFilter(double beta = 0.1)
        {
            this.beta = beta;
        }

        public Wxyz<double> CurrentRotation
        {
            get { return new Wxyz<double> { W = q0, X = q1, Y = q2, Z = q3 }; }
            set
            {
                q0 = value.W;
                q1 = value.X;
                q2 = value.Y;
                q3 = value.Z;
            }
        }

        /// <summary>
        /// The first measurement only sets the time; one not later than the previous is skipped.
        /// </summary>
        public bool Update(TimeSpan moment, Xyz<double> accel, Xyz<double> gyro)
        {
            var dt = lastMoment.HasValue ? (moment - lastMoment.Value).TotalSeconds : 0.0;
            if (dt <= 0.0)
            {
                if (!lastMoment.HasValue)
                    lastMoment = moment;
                return false;
            }
            lastMoment = moment;

            double gx = gyro.X, gy = gyro.Y, gz = gyro.Z;
            // Rate of change of the quaternion from the gyroscope.
            var qDot0 = 0.5 * (-q1 * gx - q2 * gy - q3 * gz);
            var qDot1 = 0.5 * (q0 * gx + q2 * gz - q3 * gy);
            var qDot2 = 0.5 * (q0 * gy - q1 * gz + q3 * gx);
            var qDot3 = 0.5 * (q0 * gz + q1 * gy - q2 * gx);

            var aNorm = Math.Sqrt(accel.X * accel.X + accel.Y * accel.Y + accel.Z * accel.Z);
            if (aNorm > 0.0)
            {
                double ax = accel.X / aNorm, ay = accel.Y / aNorm, az = accel.Z / aNorm;
                // Gradient of the error between the measured and the estimated gravity direction.
                var s0 = 4 * q0 * q2 * q2 + 2 * q2 * ax + 4 * q0 * q1 * q1 - 2 * q1 * ay;
                var s1 = 4 * q1 * q3 * q3 - 2 * q3 * ax + 4 * q0 * q0 * q1 - 2 * q0 * ay - 4 * q1 + 8 * q1 * q1 * q1 + 8 * q1 * q2 * q2 + 4 * q1 * az;
                var s2 = 4 * q0 * q0 * q2 + 2 * q0 * ax + 4 * q2 * q3 * q3 - 2 * q3 * ay - 4 * q2 + 8 * q2 * q1 * q1 + 8 * q2 * q2 * q2 + 4 * q2 * az;
                var s3 = 4 * q1 * q1 * q3 - 2 * q1 * ax + 4 * q2 * q2 * q3 - 2 * q2 * ay;
                var sNorm = Math.Sqrt(s0 * s0 + s1 * s1 + s2 * s2 + s3 * s3);
                if (sNorm > 0.0)
                {
                    qDot0 -= beta * s0 / sNorm;
                    qDot1 -= beta * s1 / sNorm;
                    qDot2 -= beta * s2 / sNorm;
                    qDot3 -= beta * s3 / sNorm;
                }
            }

            q0 += qDot0 * dt;
            q1 += qDot1 * dt;
            q2 += qDot2 * dt;
            q3 += qDot3 * dt;
            var qNorm = Math.Sqrt(q0 * q0 + q1 * q1 + q2 * q2 + q3 * q3);
            q0 /= qNorm;
            q1 /= qNorm;
            q2 /= qNorm;
            q3 /= qNorm;
            return true;
        }
    }
}
