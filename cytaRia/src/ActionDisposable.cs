using System;

namespace cytaRia
{
    /// <summary>
    /// A disposable object that will invoke the assigned Action when disposed.
    /// </summary>
    public class ActionDisposable : IDisposable
    {

        /// <summary>
        /// Gets the action that is performed when the object is disposed.
        /// </summary>
        public Action Action {
            get { return action; }
        }

        /// <summary>
        /// Constructs a new object with the specified disposal action.
        /// </summary>
        /// <param name="action">The action to invoke on disposal.</param>
        public ActionDisposable(Action action)
        {
            // A null action is accepted here and only fails when Dispose is first called.
            this.action = action;
            
        }

        bool isDisposed;
        readonly Action action;

        /// <summary>
        /// Disposes the object and invokes the disposal action.
        /// </summary>
        public void Dispose()
        {
            // Repeated Dispose calls run the action at most once.
            if (!isDisposed)
            {
                // The flag is set before the action runs, so an exception thrown by the action
                // still leaves the object disposed and a later Dispose call does nothing.
                isDisposed = true;
                action();
            }
        }
    }
}
