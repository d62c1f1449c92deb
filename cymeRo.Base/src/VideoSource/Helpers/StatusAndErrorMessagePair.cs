/*
 * Keeps a video source's status, error message and a separate warning under one lock. Outside the
 * Error status, ErrorMessage shows the warning. SetError overwrites the message, and later
 * non-error statuses bring the warning back.
 */
namespace cymeRo.Base.VideoSource.Helpers
{
    using System;

    public class StatusAndErrorMessagePair
    {
        private readonly IVideoSource owner;
        private readonly object syncObj = new object();
        private VideoSourceStatus status;
        private string errorMessage;
        /// <summary>
        /// This is kept apart from errorMessage so it survives an error and shows again once the
        /// status leaves Error.
        /// </summary>
        private string warning;

        public EventHandler<EventArgs> Changed;

        public StatusAndErrorMessagePair(IVideoSource owner)
        {
            this.owner = owner;
        }

        public VideoSourceStatus Status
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
                this.status = VideoSourceStatus.Error;
            }
            this.RaiseChanged();
        }

        public void SetError(string message)
        {
            lock (this.syncObj)
            {
                this.errorMessage = message;
                this.status = VideoSourceStatus.Error;
            }
            this.RaiseChanged();
        }

        public void SetNonErrorStatus(VideoSourceStatus status)
        {
            lock (this.syncObj)
            {
                if (this.status == status)
                {
                    return;
                }
                this.status = status;
                // For example, SetWarning("w"), then SetError, then a different non-error status
                // gives ErrorMessage "w" again.
                this.errorMessage = this.warning;
            }
            this.RaiseChanged();
        }

        public void ClearWarning()
        {
            lock (this.syncObj)
            {
                this.warning = null;
                // While in Error, the error text stays visible and only the stored warning is
                // dropped.
                if (this.status != VideoSourceStatus.Error && this.errorMessage != null)
                {
                    this.errorMessage = null;
                    // Unlike the other setters, this raises Changed while syncObj is still held.
                    this.RaiseChanged();
                }
            }
        }

        public void SetWarning(string warning)
        {
            lock (this.syncObj)
            {
                this.warning = warning;
                // String != compares text, so setting the same warning again raises nothing.
                // During Error, the warning is only stored.
                if (this.status != VideoSourceStatus.Error && this.errorMessage != warning)
                {
                    this.errorMessage = warning;
                    this.RaiseChanged();
                }
            }
        }

        private void RaiseChanged()
        {
            var h = this.Changed;
            if (h != null)
            {
                h(this.owner, EventArgs.Empty);
            }
        }
    }
}
