/*
 * Event data carrying the exception tied to halted state reading, stored exactly as passed to the
 * constructor.
 */
using System;

namespace cymeRo.Base.GyroSource
{
    public class StateReadingHaltedEventArgs : EventArgs
    {
        #region data fields

        public readonly Exception Exception;

        #endregion

        #region constructors

        public StateReadingHaltedEventArgs(Exception exception)
        {
            this.Exception = exception;
        }

        #endregion
    }
}
