// Stand-in: replaces SmoothValueCalculator of the maker's zalleLixMath library, which no part holds. Written from its callers.
namespace zalleLixMath
{
    /// <summary>
    /// Exponential smoothing of a value with factor <c>beta</c>; the first sample starts the
    /// smoothed value. Not thread-safe; callers lock.
    /// </summary>
    public sealed class SmoothValueCalculator
    {
        private readonly double beta;
        private readonly int warmUpSize;
        private int registeredCount;
        private double smoothValue;

        public SmoothValueCalculator(double beta, int warmUpSize)
        {
            this.beta = beta;
            this.warmUpSize = warmUpSize;
        }

        public double SmoothValue => smoothValue;

        /// <summary>
        /// True once at least <c>warmUpSize</c> samples are registered since the last reset.
        /// </summary>
        public bool IsWarmedUp => registeredCount >= warmUpSize;

        public void RegisterValue(double value)
        {
            smoothValue = registeredCount == 0 ? value : smoothValue + beta * (value - smoothValue);
            registeredCount++;
        }

        public void Reset()
        {
            registeredCount = 0;
            smoothValue = 0;
        }
    }
}
