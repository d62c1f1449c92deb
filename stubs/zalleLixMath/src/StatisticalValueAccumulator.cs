// Stand-in: replaces StatisticalValueAccumulator of the maker's zalleLixMath library, which no part holds. Written from its callers.
using System;

namespace zalleLixMath
{
    /// <summary>
    /// Accumulates measurements into a <see cref="StatisticalValue"/> (mean, population standard
    /// deviation, min and max) without keeping them. Not thread-safe; callers lock.
    /// </summary>
    public sealed class StatisticalValueAccumulator
    {
        private long count;
        private double mean;
        private double sumOfSquaredDeviations;
        private double min;
        private double max;

        public StatisticalValueAccumulator()
        {
            Reset();
        }

        /// <summary>
        /// All zero until the first measurement.
        /// </summary>
        public StatisticalValue CurrentValue =>
            count == 0 ? new StatisticalValue(0, 0, 0, 0) : new StatisticalValue(mean, Math.Sqrt(sumOfSquaredDeviations / count), min, max);

        public void AddMeasurement(double value)
        {
            // Welford's update keeps the variance accurate for long series.
            count++;
            var delta = value - mean;
            mean += delta / count;
            sumOfSquaredDeviations += delta * (value - mean);
            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }

        public void Reset()
        {
            count = 0;
            mean = 0;
            sumOfSquaredDeviations = 0;
            min = double.MaxValue;
            max = double.MinValue;
        }
    }
}
