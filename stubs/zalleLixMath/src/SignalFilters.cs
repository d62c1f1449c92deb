// Stand-in: replaces SignalFilters of the maker's zalleLixMath library, which no part holds. Written from its callers.
using System;
using System.Linq;

namespace zalleLixMath
{
    /// <summary>
    /// Sliding-window filters over a series. The filters return only full windows: result i covers
    /// samples i .. i + windowSize - 1, so the result is windowSize - 1 shorter than the input
    /// (empty when the input is shorter than one window), and result i belongs to sample
    /// i + windowSize / 2.
    /// </summary>
    public static class SignalFilters
    {
        public static double[] AverageFilter(double[] values, int windowSize)
        {
            var result = new double[Math.Max(0, values.Length - windowSize + 1)];
            double sum = 0;
            for (var i = 0; i < values.Length; i++)
            {
                sum += values[i];
                if (i >= windowSize)
                    sum -= values[i - windowSize];
                if (i >= windowSize - 1)
                    result[i - windowSize + 1] = sum / windowSize;
            }
            return result;
        }

        public static double[] MedianFilter(double[] values, int windowSize)
        {
            var result = new double[Math.Max(0, values.Length - windowSize + 1)];
            var window = new double[windowSize];
            for (var i = 0; i < result.Length; i++)
            {
                Array.Copy(values, i, window, 0, windowSize);
                Array.Sort(window);
                result[i] = window[windowSize / 2];
            }
            return result;
        }

        /// <summary>
        /// Mean of the middle half of the sorted values (the quarters at both ends are left out),
        /// so outliers do not pull it. NaN for no values.
        /// </summary>
        public static double MedianAverage(double[] values)
        {
            if (values.Length == 0)
                return double.NaN;
            var sorted = values.OrderBy(v => v).ToArray();
            var quarter = sorted.Length / 4;
            return sorted.Skip(quarter).Take(sorted.Length - 2 * quarter).Average();
        }
    }
}
