// Stand-in: replaces SmoothVelocityCalculator of the maker's zalleLixMath library, which no part holds. Written from its callers.
using System.Collections.Generic;

namespace zalleLixMath
{
    /// <summary>
    /// Rate of change of a growing value (frames, bytes, progress) over time. Each registered
    /// sample gives the rate across the last <c>windowSize</c> samples; that rate is smoothed
    /// exponentially with factor <c>beta</c>. Not thread-safe; callers lock.
    /// </summary>
    public sealed class SmoothVelocityCalculator
    {
        private readonly double beta;
        private readonly int windowSize;
        private readonly int warmUpSize;
        private readonly Queue<KeyValuePair<double, double>> window = new Queue<KeyValuePair<double, double>>();
        private int registeredCount;
        private double smoothVelocity;

        public SmoothVelocityCalculator(double beta, int windowSize, int warmUpSize)
        {
            this.beta = beta;
            this.windowSize = windowSize;
            this.warmUpSize = warmUpSize;
        }

        /// <summary>
        /// Value units per time unit. Holds the value given to <see cref="Reset"/> until a rate
        /// can be measured.
        /// </summary>
        public double SmoothVelocity => smoothVelocity;

        public int WarmUpSize => warmUpSize;

        /// <summary>
        /// True once at least <see cref="WarmUpSize"/> samples are registered since the last reset.
        /// </summary>
        public bool IsWarmedUp => registeredCount >= warmUpSize;

        /// <param name="value">Current value.</param>
        /// <param name="time">Time of the value; the rate is per unit of this time.</param>
        public void RegisterValue(double value, double time)
        {
            var sample = new KeyValuePair<double, double>(value, time);
            window.Enqueue(sample);
            if (window.Count > windowSize)
                window.Dequeue();
            var first = window.Peek();
            registeredCount++;

            var elapsed = time - first.Value;
            if (elapsed > 0)
                smoothVelocity += beta * ((value - first.Key) / elapsed - smoothVelocity);
        }

        public void Reset(double initialVelocity)
        {
            window.Clear();
            registeredCount = 0;
            smoothVelocity = initialVelocity;
        }

        /// <summary>
        /// Time to cover <paramref name="remainingValue"/> at the smoothed rate, or null while
        /// warming up or while the rate is not positive.
        /// </summary>
        public double? EstimateRemainingTime(double remainingValue)
        {
            if (!IsWarmedUp || smoothVelocity <= 0)
                return null;
            return remainingValue / smoothVelocity;
        }
    }
}
