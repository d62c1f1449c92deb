/*
 * Gives IProgressView an abstract internal implementation in which every accessor throws
 * NotImplementedException, including the Stage and Prompt setters and the add and remove accessors
 * of Cancel, so even subscribing a handler fails.
 */
using System;

namespace cymeRo.Base.Contracts
{
    internal abstract class ProgressViewContract : IProgressView
    {
        public string Stage { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Prompt { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public event EventHandler<EventArgs> Cancel
        {
            add => throw new NotImplementedException();
            remove => throw new NotImplementedException();
        }

        public bool Warn(string message, Uri link)
            => throw new NotImplementedException();
    }
}
