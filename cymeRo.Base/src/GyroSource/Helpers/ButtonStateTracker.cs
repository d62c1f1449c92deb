/*
 * Turns a stream of button up/down samples into a LongClick event. UpdateState records the time of
 * each press that follows a release. When a later down sample arrives at least LongClickTimeout
 * after that press, it clears the state and raises the event once the lock is released. All shared
 * state is guarded by syncRoot.
 */
using System;
using cytaRia;

namespace cymeRo.Base.GyroSource.Helpers
{
    /// <summary>
    /// Tracks button state changes. Allows to recognize long clicks.
    /// </summary>
    public sealed class ButtonStateTracker
    {
        #region fields

        public static readonly TimeSpan LongClickTimeout = TimeSpan.FromSeconds(2.0);

        private readonly object syncRoot = new object();

        private bool? lastIsDown;
        private TimeSpan toggleTimestamp;

        #endregion

        #region methods

        public void ResetState()
        {
            lock (this.syncRoot)
            {
                this.lastIsDown = null;
                this.toggleTimestamp = default(TimeSpan);
            }
        }

        public void UpdateState(bool isDown, TimeSpan timestamp)
        {
            var longClick = false;
            lock (this.syncRoot)
            {
                if (this.lastIsDown != isDown)
                {
                    // The start time is kept only on an up-to-down change. The first sample after
                    // a reset (lastIsDown null) and any release store MaxValue, so no long click
                    // can fire from them. For example, a press at 1.0 s followed by a down sample
                    // at 3.0 s gives 3.0 - 2.0 >= 1.0, which is a long click.
                    this.toggleTimestamp = isDown && this.lastIsDown == false ? timestamp : TimeSpan.MaxValue;
                    this.lastIsDown = isDown;
                }
                else if (isDown && timestamp - LongClickTimeout >= this.toggleTimestamp)
                {
                    // Clearing lastIsDown makes the next down sample store MaxValue, so the button
                    // must be released and pressed again before another long click can fire. The
                    // nested lock is reentrant.
                    this.ResetState();
                    longClick = true;
                }
            }

            // The event is raised outside the lock, so handlers never run while syncRoot is held.
            if (longClick)
                DelegateHelper.RaiseEventAsync(this, this.LongClick);
        }

        #endregion
        #region events & delegates

        public event EventHandler LongClick;

        #endregion
    }
}
