using System;
using System.Linq;
using Xunit;
using zalleLixMath;

namespace cymeRo.Tests.MakerLibs
{
    public class MathTests
    {
        [Fact]
        public void GyroVectorOperations()
        {
            // JoyCon: (raw - offset) ^ scale per axis, and a per-axis coefficient from a point.
            var raw = new Point3d(110, -20, 3000);
            Vector3d offset = new Point3d(10, 20, -1000);
            var scale = new Vector3d(12000.0) / new Point3d(12000, 6000, 24000);
            var result = (raw - offset) ^ (scale * 2);
            Assert.Equal(new[] { 200.0, -160.0, 4000.0 }, new[] { result.X, result.Y, result.Z });

            // MagneticCalibrator: sentinels at the int limits must not overflow.
            var min = new Point3d(int.MaxValue);
            var max = new Point3d(int.MinValue);
            min[1] = -200;
            max[1] = 300;
            Assert.Equal(500, (max - min)[1]);
            Assert.Equal(50, ((max + min) / 2.0)[1]);
            Assert.True((max - min).Abs().Min() >= 500);
            Assert.True(new Vector3d(0.25, -3, 0.1) <= 0.25);
            Assert.False(new Vector3d(0.26, 0, 0) <= 0.25);
            Assert.Equal(5, new Vector3d(3, 0, 4).Length, 12);
            Assert.Equal(-10, new Vector3d(1, 2, 3) | new Vector3d(-1, -2, -5.0 / 3), 12);
        }

        [Fact]
        public void NelderMeadFindsKnownMinimum()
        {
            Func<double[], double> f = p => Math.Pow(p[0] - 3, 2) + 10 * Math.Pow(p[1] + 2, 2) + Math.Pow(p[0] + p[2] - 4, 2);
            var simplex = new[] { new[] { 0.0, 0, 0 }, new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 }, new[] { 0.0, 0, 1 } };
            var start = simplex.Select(v => (double[])v.Clone()).ToArray();

            var r = NelderMead.Minimize(f, simplex, s => Enumerable.Range(0, 3).All(i => s.Max(v => v[i]) - s.Min(v => v[i]) <= 1e-7), null);

            Assert.Equal(3, r[0], 5);
            Assert.Equal(-2, r[1], 5);
            Assert.Equal(1, r[2], 5);
            Assert.Equal(start, simplex);
        }

        [Fact]
        public void StatisticalValueAccumulatorSummarisesSeries()
        {
            var accumulator = new StatisticalValueAccumulator();
            Assert.Equal(new StatisticalValue(0, 0, 0, 0), accumulator.CurrentValue);
            foreach (var v in new double[] { 2, 4, 4, 4, 5, 5, 7, 9 })
                accumulator.AddMeasurement(v);
            Assert.Equal(new StatisticalValue(5, 2, 2, 9), accumulator.CurrentValue);

            accumulator.Reset();
            accumulator.AddMeasurement(-1);
            Assert.Equal(new StatisticalValue(-1, 0, -1, -1), accumulator.CurrentValue);
        }

        [Fact]
        public void SmoothVelocityFollowsSteadyRate()
        {
            var calculator = new SmoothVelocityCalculator(0.5, 10, 5);
            calculator.Reset(25);
            for (var i = 0; i < 4; i++)
                calculator.RegisterValue(i, i / 30.0);
            Assert.False(calculator.IsWarmedUp);
            Assert.Null(calculator.EstimateRemainingTime(60));

            for (var i = 4; i < 40; i++)
                calculator.RegisterValue(i, i / 30.0);
            Assert.True(calculator.IsWarmedUp);
            Assert.Equal(30, calculator.SmoothVelocity, 6);
            Assert.Equal(2, calculator.EstimateRemainingTime(60).Value, 6);

            calculator.Reset(0);
            Assert.False(calculator.IsWarmedUp);
            Assert.Equal(0, calculator.SmoothVelocity);
        }

        [Fact]
        public void SmoothValueStartsAtFirstSample()
        {
            var calculator = new SmoothValueCalculator(0.25, 2);
            calculator.RegisterValue(10);
            Assert.False(calculator.IsWarmedUp);
            calculator.RegisterValue(30);
            Assert.True(calculator.IsWarmedUp);
            Assert.Equal(15, calculator.SmoothValue);
        }

        [Fact]
        public void SignalFiltersKeepFullWindowsOnly()
        {
            Assert.Equal(new[] { 2.0, 3, 4, 5 }, SignalFilters.AverageFilter(new double[] { 1, 2, 3, 4, 5, 6 }, 3));
            Assert.Empty(SignalFilters.AverageFilter(new double[] { 1, 2 }, 3));
            Assert.Equal(new[] { 1.0, 1, 2 }, SignalFilters.MedianFilter(new double[] { 1, 1, 100, 1, 2 }, 3));
            Assert.Equal(3.5, SignalFilters.MedianAverage(new double[] { 4, 1000, 2, -1000, 3, 5, 1, 6 }));
            Assert.True(double.IsNaN(SignalFilters.MedianAverage(new double[0])));
        }

        [Fact]
        public void FitsRecoverKnownCoefficients()
        {
            var xs = Enumerable.Range(-3, 7).Select(i => (double)i).ToArray();
            Assert.True(NumericMethods.FitQuadratic(xs, xs.Select(x => 2 * x * x - 3 * x + 1).ToArray(), out var a, out var b, out var c));
            Assert.Equal(new[] { 2.0, -3, 1 }, new[] { a, b, c }.Select(v => Math.Round(v, 9)));

            var px = new double[25];
            var py = new double[25];
            var pz = new double[25];
            for (var i = 0; i < 25; i++)
            {
                px[i] = i % 5 - 2;
                py[i] = i / 5 - 2;
                pz[i] = 1 * px[i] * px[i] - 0.5 * px[i] * py[i] + 2 * py[i] * py[i] - 2 * px[i] + 3 * py[i] + 7;
            }
            Assert.True(NumericMethods.FitPolynomial(px, py, pz, out a, out b, out c, out var d, out var e, out var f));
            Assert.Equal(new[] { 1.0, -0.5, 2, -2, 3, 7 }, new[] { a, b, c, d, e, f }.Select(v => Math.Round(v, 9)));

            // Three points on one vertical line cannot fix a parabola.
            Assert.False(NumericMethods.FitQuadratic(new double[] { 1, 1, 1 }, new double[] { 1, 2, 3 }, out a, out b, out c));
        }

        [Fact]
        public void ScalarHelpers()
        {
            Assert.Equal(new[] { 0, 0.5, 1 }, new[] { -27, 0.5, 2 }.Select(NumericMethods.CubicRoot));
            Assert.Equal(0.5f, NumericMethods.FastInverseSqrt(4f), 2);
            var window = new byte[] { 9, 1, 5, 7, 3 };
            Assert.Equal(5, NumericMethods.Median(window));
            Assert.Equal(new byte[] { 9, 1, 5, 7, 3 }, window);
        }
    }
}
