/*
 * Keeps a gyro source's status and error message under one lock, so readers always see a matching
 * pair, and raises Changed with the owner as sender after updates. SetError sets Error with a
 * message, and SetNonErrorStatus moves to another status and clears the message.
 */
namespace cymeRo.Base.GyroSource.Helpers
{
    using System;

    public class StatusAndErrorMessagePair
    {
        private readonly IGyroSource owner;
        private readonly object syncObj = new object();
        private GyroSourceStatus status;
        private string errorMessage;

        public EventHandler Changed;

        public StatusAndErrorMessagePair(IGyroSource owner)
        {
            this.owner = owner;
        }

        public GyroSourceStatus Status
        {
            get
            {
                lock (this.syncObj)
                {
                    return this.status;
                }
            }
        }

        public string ErrorMessage
        {
            get
            {
                lock (this.syncObj)
                {
                    return this.errorMessage;
                }
            }
        }

        public void SetError(Exception exc)
        {
            lock (this.syncObj)
            {
                this.errorMessage = exc.Message;
                this.status = GyroSourceStatus.Error;
            }
            this.RaiseChanged();
        }

        public void SetError(string message)
        {
            lock (this.syncObj)
            {
                this.errorMessage = message;
                this.status = GyroSourceStatus.Error;
            }
            this.RaiseChanged();
        }

        public void SetNonErrorStatus(GyroSourceStatus status)
        {
            lock (this.syncObj)
            {
                // An unchanged status returns here, keeping the message and raising nothing. For
                // example, SetNonErrorStatus(Error) while already in Error keeps the old error
                // text.
                if (this.status == status)
                {
                    return;
                }
                this.status = status;
                this.errorMessage = null;
            }
            this.RaiseChanged();
        }

        private void RaiseChanged()
        {
            // The delegate is copied and then called after the lock is released, so handlers do
            // not run while syncObj is held.
            var h = this.Changed;
            if (h != null)
            {
                h(this.owner, EventArgs.Empty);
            }
        }
    }
}
