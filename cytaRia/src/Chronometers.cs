using System;
using System.Diagnostics;

namespace cytaRia
{
    /// <summary>
    /// A clock that tells how much time has passed since its zero point.
    /// </summary>
    public interface IChronometer
    {
        TimeSpan Value { get; }
    }

    public static class Chronometers
    {
        /// <summary>
        /// Always reads zero.
        /// </summary>
        public static readonly IChronometer Zero = new StoppedChronometer(TimeSpan.Zero);

        /// <summary>
        /// Shared by the whole process; started when first used.
        /// </summary>
        public static readonly IChronometer Default = FromNow();

        /// <summary>
        /// Starts at zero now. A high-resolution chronometer counts with <see cref="Stopwatch"/>,
        /// the other with the system clock.
        /// </summary>
        public static IChronometer FromNow(bool highResolution = true)
        {
            if (highResolution)
            {
                return new StopwatchChronometer(Stopwatch.StartNew());
            }
            return new ClockChronometer(DateTime.UtcNow);
        }

        /// <summary>
        /// Reads the value of the chronometer plus the shift.
        /// </summary>
        public static IChronometer Shift(IChronometer chronometer, TimeSpan shift)
        {
            return new ShiftedChronometer(chronometer, shift);
        }

        /// <summary>
        /// Keeps reading the value the chronometer has now.
        /// </summary>
        public static IChronometer Stop(IChronometer chronometer)
        {
            return new StoppedChronometer(chronometer.Value);
        }

        sealed class StoppedChronometer : IChronometer
        {
            public StoppedChronometer(TimeSpan value)
            {
                Value = value;
            }

            public TimeSpan Value { get; }
        }

        sealed class StopwatchChronometer : IChronometer
        {
            readonly Stopwatch stopwatch;

            public StopwatchChronometer(Stopwatch stopwatch)
            {
                this.stopwatch = stopwatch;
            }

            public TimeSpan Value => stopwatch.Elapsed;
        }

        sealed class ClockChronometer : IChronometer
        {
            readonly DateTime start;

            public ClockChronometer(DateTime start)
            {
                this.start = start;
            }

            public TimeSpan Value => DateTime.UtcNow - start;
        }

        sealed class ShiftedChronometer : IChronometer
        {
            readonly IChronometer chronometer;
            readonly TimeSpan shift;

            public ShiftedChronometer(IChronometer chronometer, TimeSpan shift)
            {
                this.chronometer = chronometer;
                this.shift = shift;
            }

            public TimeSpan Value => chronometer.Value + shift;
        }
    }
}
