using System;

namespace cytaRia
{
    /// <summary>
    /// TimeSpan.FromSeconds and FromMilliseconds round to whole milliseconds; these keep every tick.
    /// </summary>
    public static class TimeSpanHelper
    {
        public static TimeSpan FromSecondsPrecise(this double seconds)
        {
            return TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
        }

        public static TimeSpan FromMillisecondsPrecise(this double milliseconds)
        {
            return TimeSpan.FromTicks((long)Math.Round(milliseconds * TimeSpan.TicksPerMillisecond));
        }
    }
}
