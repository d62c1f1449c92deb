/*
 * Calibrates a magnetometer from raw samples by fitting an axis-aligned ellipsoid, described by a
 * centre and per-axis half-ranges. Update tracks the per-axis minimum and maximum and stores
 * samples taken while the gyro reports rotation. IsReady reports when enough samples exist and
 * every axis spans a wide enough range. Done starts from the midpoints and half-ranges of the
 * bounds and refines them with Nelder-Mead. All shared state is guarded by syncObj, and Done does
 * not check IsReady itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zalleLixMath;
using cytaRia;

namespace cymeRo.PsMove
{
    sealed class MagneticCalibrator
    {
        private const double GyroThreashold = 0.2;
        private const int MaxPointsCount = 5000;
        private const int PointsCountThreashold = 1000;
        private const double MinMaxDiffThreashold = 150;

        public void Update(Point3d magneticRawValue, Vector3d gyro)
        {
            lock (syncObj)
            {
                Min(ref min, magneticRawValue);
                Max(ref max, magneticRawValue);

                // Bounds always update, but a sample is stored only when some gyro axis reaches
                // 0.2 in magnitude, and storage stops at 5000 samples.
                if (gyro.Abs().Max() >= GyroThreashold && points.Count < MaxPointsCount)
                {
                    points.Add(magneticRawValue);
                }
            }
        }

        public bool IsReady
        {
            get
            {
                lock (syncObj)
                {
                    // For example, min (-100,-80,-90) and max (100,90,70) give spreads of 200, 170
                    // and 160, and the smallest, 160, passes the 150 threshold.
                    return points.Count >= PointsCountThreashold && (max - min).Abs().Min() >= MinMaxDiffThreashold;
                }
            }
        }

        public void Done(out Vector3d zero, out Vector3d divider)
        {
            lock (syncObj)
            {
                trace.Information("Done: min = {0}  max = {1}  count = {2}", min, max, points.Count);
                
                // For example, an axis with min -100 and max 300 gives a zero of 100 and a divider
                // of 200.
                zero = (max + min) / 2.0;
                divider = (max - min) / 2.0;

                trace.Information("Done before optimization: zero = {0}  divider = {1}", zero, divider);

                var initialSimplex = GetInitialSimplex(zero, divider);
                var result = NelderMead.Minimize(CostFunc, initialSimplex, HasSufficientPrecision, null);

                Decode(result, out zero, out divider);

                trace.Information("Done after optimization: zero = {0}  divider = {1}", zero, divider);
            }
        }

        private static void Min(ref Point3d min, Point3d value)
        {
            for (int i = 0; i < 3; i++)
            {
                min[i] = Math.Min(min[i], value[i]);
            }
        }

        private static void Max(ref Point3d max, Point3d value)
        {
            for (int i = 0; i < 3; i++)
            {
                max[i] = Math.Max(max[i], value[i]);
            }
        }

        private double[] Encode(Vector3d zero, Vector3d divider)
        {
            return new double[] { zero.X, zero.Y, zero.Z, divider.X, divider.Y, divider.Z };
        }

        private void Decode(double[] e, out Vector3d zero, out Vector3d divider)
        {
            zero = new Vector3d(e[0], e[1], e[2]);
            divider = new Vector3d(e[3], e[4], e[5]);
        }

        /// <summary>
        /// Six parameters need seven vertices: the starting guess, plus one vertex for each zero
        /// component and one for each divider component shifted by a quarter of that axis's
        /// divider, e.g. 50 for a divider of 200.
        /// </summary>
        private double[][] GetInitialSimplex(Vector3d zero, Vector3d divider)
        {
            var result = new double[7][];

            result[0] = Encode(zero, divider);

            for (int i = 0; i < 3; i++)
            {
                Vector3d delta = new Vector3d();
                delta[i] = divider[i] * 0.25;

                result[1 + i] = Encode(zero + delta, divider);
                result[1 + i + 3] = Encode(zero, divider + delta);
            }

            return result;
        }

        private double CostFunc(double[] guess)
        {
            Vector3d zero, divider;
            Decode(guess, out zero, out divider);

            double result = 0;

            foreach (var p in points)
            {
                Vector3d dot = new Vector3d();
                for (int i = 0; i < 3; i++)
                {
                    // A divider at or below Epsilon is replaced by 1 so the division cannot blow
                    // up.
                    dot[i] = (p[i] - zero[i]) / (divider[i] > Double.Epsilon ? divider[i] : 1);
                }

                // A sample costs nothing when its scaled offset lies on the unit sphere, that is,
                // on the ellipsoid being fitted.
                result += Math.Abs(1 - dot.Length);
            }

            result /= points.Count;

            for (int i = 0; i < 3; i++)
            {
                // A negative divider adds a penalty that grows with its size, e.g. -0.5 adds 5000,
                // which pushes the search back toward positive half-ranges.
                if (divider[i] < 0)
                {
                    result += -10000 * divider[i];
                }
            }

            return result;
        }

        private bool HasSufficientPrecision(double[][] simplex)
        {
            double[] maxDiffs = new double[6];

            for (int i = 0; i < maxDiffs.Length; i++)
            {
                // Takes the spread of each parameter across all vertices of the simplex.
                maxDiffs[i] = simplex.Max(v => v[i]) - simplex.Min(v => v[i]);
            }

            Vector3d zero, divider;
            Decode(maxDiffs, out zero, out divider);
            // The search stops once the spreads, split into their zero and divider halves, compare
            // at or below 0.25.
            return zero <= 0.25 && divider <= 0.25;
        }

        private readonly object syncObj = new object();
        /// <summary>
        /// Starting at the extremes means the first sample sets both bounds.
        /// </summary>
        private Point3d min = new Point3d(int.MaxValue);
        private Point3d max = new Point3d(int.MinValue);

        private IList<Point3d> points = new List<Point3d>();

        private static readonly TraceWriter trace = new TraceWriter(typeof(MagneticCalibrator));
    }
}
