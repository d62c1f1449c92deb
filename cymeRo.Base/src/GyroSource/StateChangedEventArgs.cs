/*
 * Event data holding a struct state value; the constructor takes it by ref, but the field stores a
 * copy of the value.
 */
using System;

namespace cymeRo.Base.GyroSource
{
    public class StateChangedEventArgs<TState> : EventArgs where TState : struct
    {
        #region data fields

        public readonly TState State;

        #endregion

        #region constructors

        public StateChangedEventArgs(ref TState state)
        {
            this.State = state;
        }

        #endregion
    }
}
