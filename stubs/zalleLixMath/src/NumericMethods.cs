// Stand-in: replaces NumericMethods of the maker's zalleLixMath library, which no part holds. Written from its callers.
using System;

namespace zalleLixMath
{
    public static class NumericMethods
    {
        /// <summary>
        /// Smooth cubic step, 3v^2 - 2v^3, from 0 (at or below 0) to 1 (at or above 1): the weight ramp its only
        /// caller, cymeRo's EllipseDetector, takes it for (about 1 inside a disc or outside a band, 0 beyond, the
        /// argument crossing the edge from 1 to 0).
        /// </summary>
        public static double CubicRoot(double value) => value <= 0 ? 0 : value >= 1 ? 1 : value * value * (3 - 2 * value);

        /// <summary>
        /// Approximate 1 / sqrt(value): the floating-point bit trick and one Newton step (relative
        /// error below 0.2%).
        /// </summary>
        public static unsafe float FastInverseSqrt(float value)
        {
            var half = 0.5f * value;
            var bits = 0x5f3759df - (*(int*)&value >> 1);
            var y = *(float*)&bits;
            return y * (1.5f - half * y * y);
        }

        /// <summary>
        /// Median of the values (the upper one of the middle pair for an even count). The values
        /// are not reordered.
        /// </summary>
        public static byte Median(byte[] values)
        {
            var sorted = (byte[])values.Clone();
            Array.Sort(sorted);
            return sorted[sorted.Length / 2];
        }

        /// <summary>
        /// Least-squares parabola y = a*x^2 + b*x + c. False when the points do not determine one.
        /// </summary>
        public static bool FitQuadratic(double[] xs, double[] ys, out double a, out double b, out double c)
        {
            var rows = new double[xs.Length][];
            for (var i = 0; i < xs.Length; i++)
                rows[i] = new[] { xs[i] * xs[i], xs[i], 1 };
            var p = new double[3];
            var ok = FitLinear(rows, ys, p);
            a = p[0];
            b = p[1];
            c = p[2];
            return ok;
        }

        /// <summary>
        /// Least-squares quadratic surface z = a*x^2 + b*x*y + c*y^2 + d*x + e*y + f. False when the
        /// points do not determine one.
        /// </summary>
        public static bool FitPolynomial(double[] xs, double[] ys, double[] zs, out double a, out double b, out double c, out double d, out double e, out double f)
        {
            var rows = new double[xs.Length][];
            for (var i = 0; i < xs.Length; i++)
                rows[i] = new[] { xs[i] * xs[i], xs[i] * ys[i], ys[i] * ys[i], xs[i], ys[i], 1 };
            var p = new double[6];
            var ok = FitLinear(rows, zs, p);
            a = p[0];
            b = p[1];
            c = p[2];
            d = p[3];
            e = p[4];
            f = p[5];
            return ok;
        }

        /// <summary>
        /// Linear least squares: fills <paramref name="coefficients"/> (one per column of the rows)
        /// with the k that minimise the sum of (rows[i] . k - values[i])^2, through the normal
        /// equations and Gaussian elimination with partial pivoting. False, with the coefficients
        /// left as they were, when the system is singular or a result is not finite.
        /// </summary>
        public static bool FitLinear(double[][] rows, double[] values, double[] coefficients)
        {
            var n = coefficients.Length;
            var m = new double[n, n + 1];
            for (var r = 0; r < rows.Length; r++)
                for (var i = 0; i < n; i++)
                {
                    for (var j = 0; j < n; j++)
                        m[i, j] += rows[r][i] * rows[r][j];
                    m[i, n] += rows[r][i] * values[r];
                }

            for (var col = 0; col < n; col++)
            {
                var pivot = col;
                for (var i = col + 1; i < n; i++)
                    if (Math.Abs(m[i, col]) > Math.Abs(m[pivot, col]))
                        pivot = i;
                // Relative to the diagonal's scale, so that large coordinates do not hide a singular system.
                if (!(Math.Abs(m[pivot, col]) > 1e-12 * (1 + Math.Abs(m[col, col]))))
                    return false;
                for (var j = col; j <= n; j++)
                {
                    var t = m[col, j];
                    m[col, j] = m[pivot, j];
                    m[pivot, j] = t;
                }
                for (var i = 0; i < n; i++)
                {
                    if (i == col)
                        continue;
                    var k = m[i, col] / m[col, col];
                    for (var j = col; j <= n; j++)
                        m[i, j] -= k * m[col, j];
                }
            }

            var result = new double[n];
            for (var i = 0; i < n; i++)
            {
                result[i] = m[i, n] / m[i, i];
                if (double.IsNaN(result[i]) || double.IsInfinity(result[i]))
                    return false;
            }
            result.CopyTo(coefficients, 0);
            return true;
        }
    }
}
