/*
 * Collects magnetometer samples and fits a per-axis offset (zero) and scale (divider) so that
 * calibrated samples lie near the unit sphere. Update widens the per-axis min and max on every
 * sample. It stores the sample as a fitting point only while the largest angular velocity
 * component reaches gyroThreshold and the store is below maxPointsCount. Done starts from the
 * min/max midpoint and half-range, then refines them with a Nelder–Mead search over the stored
 * points. All state is guarded by syncObj.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cytaRia;
using zalleLixMath;

namespace cymeRo.Base.GyroSource.Helpers
{
    /// <summary>
    /// Helps to calibrate magnetometer.
    /// </summary>
    public sealed class MagneticCalibrator
    {
        #region fields

        private static readonly TraceWriter trace = new TraceWriter(typeof(MagneticCalibrator));

        private readonly double gyroThreshold;
        private readonly int maxPointsCount;
        private readonly int pointsCountThreshold;
        private readonly double minMaxDiffThreshold;
        private readonly object syncObj = new object();
        private readonly IList<Point3d> points = new List<Point3d>();

        /// <summary>
        /// Counts every Update call, including samples not stored as points; MagneticDataIsZero
        /// uses it.
        /// </summary>
        private int updatesCount;
        private Point3d min;
        private Point3d max;

        #endregion

        #region constructors

        /// <summary>
        /// Initializes instance of the class <see>MagneticCalibrator</see>.
        /// </summary>
        /// <param name="gyroThreshold">Gyro threshold. Only measurements with gyro values (in rad/sec) greater than this threshold are accepted.</param>
        /// <param name="maxPointsCount">Maximum number of measurements. Calibrator stops accepting measurements when this number of points is collected.</param>
        /// <param name="pointsCountThreshold">Number of measurements required for calibrator to be ready.</param>
        /// <param name="minMaxDiffThreshold">Minimum dispersion of measurements (by axes) required for accurate calibration.</param>
        public MagneticCalibrator(double gyroThreshold = 0.2, int maxPointsCount = 5000, int pointsCountThreshold = 1000, double minMaxDiffThreshold = 150)
        {
            this.gyroThreshold = gyroThreshold;
            this.maxPointsCount = maxPointsCount;
            this.pointsCountThreshold = pointsCountThreshold;
            this.minMaxDiffThreshold = minMaxDiffThreshold;
            this.Reset();
        }

        #endregion

        #region properties

        /// <summary>
        /// Requires pointsCountThreshold stored points and the smallest per-axis range (max - min)
        /// to reach minMaxDiffThreshold. For example, ranges of 200, 180 and 140 with the default
        /// 150 are not ready.
        /// </summary>
        public bool IsReady
        {
            get
            {
                lock (this.syncObj)
                    return this.points.Count >= this.pointsCountThreshold && (this.max - this.min).Abs().Min() >= this.minMaxDiffThreshold;
            }
        }

        /// <summary>
        /// True after at least pointsCountThreshold / 5 updates (200 with defaults) when min and
        /// max are both zero on every axis, which means every sample so far was exactly zero.
        /// </summary>
        public bool MagneticDataIsZero
        {
            get
            {
                lock (this.syncObj)
                    return this.updatesCount >= this.pointsCountThreshold / 5 && this.min == Point3d.Zero && this.max == Point3d.Zero;
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Resets calibrator.
        /// </summary>
        public void Reset()
        {
            lock (this.syncObj)
            {
                this.updatesCount = 0;
                this.points.Clear();
                // Starting min at int.MaxValue and max at int.MinValue makes the first sample
                // replace both on every axis.
                this.min = new Point3d(int.MaxValue);
                this.max = new Point3d(int.MinValue);
            }
        }

        /// <summary>
        /// Registers another measurement.
        /// </summary>
        /// <param name="magneticRawValue">Raw values from magnetometer, expected to be normalized.</param>
        /// <param name="gyro">Device angular velocity.</param>
        public void Update(Point3d magneticRawValue, Vector3d gyro)
        {
            lock (this.syncObj)
            {
                this.updatesCount++;
                Min(ref this.min, magneticRawValue);
                Max(ref this.max, magneticRawValue);
                // Only samples taken while the device is rotating fast enough are kept for
                // fitting; min and max above still include every sample.
                if (gyro.Abs().Max() >= this.gyroThreshold && this.points.Count < this.maxPointsCount)
                    this.points.Add(magneticRawValue);
            }
        }

        /// <summary>
        /// Calculates calibration data. Optimization can be time-consuming, but rarely called (usually only once).
        /// </summary>
        /// <param name="zero">Calibrated zero point.</param>
        /// <param name="divider">Values dispersion by axes.</param>
        public void Done(out Vector3d zero, out Vector3d divider)
        {
            lock (this.syncObj)
            {
                trace.Information("Done: min = {0}  max = {1}  count = {2}", this.min, this.max, this.points.Count);
                // The initial guess comes from the extremes. For example, x ranging from -300 to
                // 500 gives zero 100 and divider 400.
                zero = (this.max + this.min) / 2.0;
                divider = (this.max - this.min) / 2.0;
                trace.Information("Done before optimization: zero = {0}  divider = {1}", zero, divider);

                var initialSimplex = this.GetInitialSimplex(zero, divider);
                // Searches the six encoded parameters for the lowest CostFunc value, stopping when
                // HasSufficientPrecision accepts the simplex.
                var r = NelderMead.Minimize(CostFunc, initialSimplex, this.HasSufficientPrecision, null);
                this.Decode(r, out zero, out divider);

                trace.Information("Done after optimization: zero = {0}  divider = {1}", zero, divider);
            }
        }

        /// <summary>
        /// Lowers each of the three components to the sample's value where that value is smaller;
        /// Max does the reverse.
        /// </summary>
        private static void Min(ref Point3d min, Point3d value)
        {
            for (var i = 0; i < 3; i++)
                min[i] = Math.Min(min[i], value[i]);
        }

        private static void Max(ref Point3d max, Point3d value)
        {
            for (var i = 0; i < 3; i++)
                max[i] = Math.Max(max[i], value[i]);
        }

        /// <summary>
        /// Parameter order is zero X, Y, Z, then divider X, Y, Z; Decode and the search vectors
        /// depend on this order.
        /// </summary>
        private double[] Encode(Vector3d zero, Vector3d divider)
        {
            return new[] { zero.X, zero.Y, zero.Z, divider.X, divider.Y, divider.Z };
        }

        private void Decode(double[] e, out Vector3d zero, out Vector3d divider)
        {
            zero = new Vector3d(e[0], e[1], e[2]);
            divider = new Vector3d(e[3], e[4], e[5]);
        }

        /// <summary>
        /// Builds the seven vertices needed for a six-parameter search. The first vertex is the
        /// min/max estimate. Each other vertex shifts one zero or one divider component by a
        /// quarter of that axis's divider; for example, a divider of 400 gives a shift of 100.
        /// </summary>
        private double[][] GetInitialSimplex(Vector3d zero, Vector3d divider)
        {
            var s = new double[7][];
            s[0] = this.Encode(zero, divider);
            for (var i = 0; i < 3; i++)
            {
                var eps = new Vector3d();
                eps[i] = divider[i] * 0.25;
                s[1 + i] = this.Encode(zero + eps, divider);
                s[1 + i + 3] = this.Encode(zero, divider + eps);
            }

            return s;
        }
        
        /// <summary>
        /// Scores a guess by the mean of |1 - length| over the normalized stored points. A divider
        /// component at or below double.Epsilon is replaced by 1 to avoid dividing by zero. Each
        /// negative divider component then adds 10000 times its magnitude, pushing the search back
        /// to positive scales.
        /// </summary>
        private double CostFunc(double[] guess)
        {
            this.Decode(guess, out var zero, out var divider);

            var r = 0.0;
            foreach (var p in this.points)
            {
                var v = new Vector3d();
                for (var i = 0; i < 3; i++)
                    v[i] = (p[i] - zero[i]) / (divider[i] > double.Epsilon ? divider[i] : 1.0);

                r += Math.Abs(1.0 - v.Length);
            }

            r /= this.points.Count;

            for (var i = 0; i < 3; i++)
                if (divider[i] < 0.0)
                    r += -10000.0 * divider[i];

            return r;
        }

        /// <summary>
        /// For each of the six parameters, measures the spread between the largest and smallest
        /// value across all simplex vertices. It then compares the zero spreads and the divider
        /// spreads against 0.25 using Vector3d's comparison with a scalar.
        /// </summary>
        private bool HasSufficientPrecision(double[][] simplex)
        {
            var largestDistance = new double[6];
            for (var i = 0; i < largestDistance.Length; i++)
                largestDistance[i] = simplex.Max(v => v[i]) - simplex.Min(v => v[i]);
            this.Decode(largestDistance, out var zero, out var divider);

            return zero <= 0.25 && divider <= 0.25;
        }

        #endregion
    }
}
