/*
 * Plays queued rumble pulses one at a time using a one-shot timer. Pulse enqueues a duration and
 * parameter and, if no timer exists, starts one that fires immediately. Each tick either turns off
 * the active pulse, waiting MinimalGap if more are queued, or dequeues and turns on the next pulse
 * and waits its duration. The timer is disposed and recreated on every tick and cleared when
 * nothing more is scheduled. Exceptions from the supplied actions are traced and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace cymeRo.Base.GyroSource.Helpers
{
    /// <summary>
    ///  Controls device rumble.
    /// </summary>
    public sealed class Rumbler
    {
        #region constants

        /// <summary>
        /// Pause inserted between consecutive pulses after one is turned off.
        /// </summary>
        public static readonly TimeSpan MinimalGap = TimeSpan.FromSeconds(0.2);
        public static readonly TimeSpan ClickPulseDuration = TimeSpan.FromSeconds(0.15);
        public static readonly TimeSpan HaltPulseDuration = TimeSpan.FromSeconds(0.5);

        #endregion

        #region fields

        private readonly object syncRoot = new object();
        /// <summary>
        /// Pending pulses in arrival order, each a duration and the parameter passed to both
        /// actions.
        /// </summary>
        private readonly Queue<Tuple<TimeSpan, object>> queue = new Queue<Tuple<TimeSpan, object>>();

        private readonly Action<object> turnOnAction;
        private readonly Action<object> turnOffAction;
        /// <summary>
        /// The pulse currently turned on; when it is non-null, the next tick turns it off instead
        /// of starting another.
        /// </summary>
        private Tuple<TimeSpan, object> currentItem;

        private Timer timer;

        #endregion

        #region constructors

        /// <summary>
        /// Initializes instance of class <see>Rumbler</see>
        /// </summary>
        /// <param name="turnOnAction">Method that is called to start rumbling.</param>
        /// <param name="turnOffAction">Method that is called to stop rumbling.</param>
        public Rumbler(Action<object> turnOnAction, Action<object> turnOffAction)
        {
            this.turnOnAction = turnOnAction;
            this.turnOffAction = turnOffAction;
        }

        #endregion

        #region methods

        /// <summary>
        /// Pulses rumbling.
        /// </summary>
        /// <param name="duration">Duration of pulse.</param>
        /// <param name="param">Parameter to pass to turnOnAction and turnOffAction.</param>
        public void Pulse(TimeSpan duration, object param = null)
        {
            lock (this.syncRoot)
            {
                this.queue.Enqueue(new Tuple<TimeSpan, object>(duration, param));

                // A new timer is started only when none is scheduled; otherwise the running chain
                // of ticks reaches the new item after the active pulse or gap. A due time of 0
                // with an infinite period fires once, right away.
                if (this.timer == null)
                    this.timer = new Timer(this.HandleTimerTick, null, 0, Timeout.Infinite);
            }
        }

        private void HandleTimerTick(object state)
        {
            lock (this.syncRoot)
            {
                // Ignores a tick that runs after the timer reference has already been cleared.
                if (this.timer == null)
                    return;

                var durationMilliseconds = -1.0;

                if (this.currentItem != null)
                {
                    this.TurnOff(this.currentItem.Item2);
                    this.currentItem = null;

                    // Without queued pulses, durationMilliseconds stays -1, so no further tick is
                    // scheduled and the chain ends.
                    if (this.queue.Count > 0)
                        durationMilliseconds = MinimalGap.TotalMilliseconds;
                }
                else
                {
                    // A pulse whose turn-on action throws is dropped and the next one is tried, so
                    // one failure does not block the rest of the queue.
                    while (this.queue.Count > 0)
                    {
                        this.currentItem = this.queue.Dequeue();

                        if (this.TurnOn(this.currentItem.Item2))
                        {
                            durationMilliseconds = this.currentItem.Item1.TotalMilliseconds;
                            break;
                        }

                        this.currentItem = null;
                    }
                }

                // Each timer fires once and is replaced; a new one is created below only when
                // another tick is needed.
                this.timer.Dispose();
                this.timer = null;

                // The cast truncates fractional milliseconds; ClickPulseDuration, for example,
                // gives 150 ms.
                if (durationMilliseconds > 0.0)
                    this.timer = new Timer(this.HandleTimerTick, null, (int)durationMilliseconds, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Returns false when the turn-on action throws, which tells HandleTimerTick to skip that
        /// pulse.
        /// </summary>
        private bool TurnOn(object param)
        {
            try
            {
                this.turnOnAction(param);
                return true;
            }
            catch (Exception err)
            {
                Trace.TraceWarning("Exception in Rumbler.TurnOn: {0}", err);
                return false;
            }
        }

        /// <summary>
        /// Turn-off failures are only traced; the pulse is treated as finished either way.
        /// </summary>
        private void TurnOff(object param)
        {
            try
            {
                this.turnOffAction(param);
            }
            catch (Exception err)
            {
                Trace.TraceWarning("Exception in Rumbler.TurnOff: {0}", err);
            }
        }

        #endregion
    }
}
