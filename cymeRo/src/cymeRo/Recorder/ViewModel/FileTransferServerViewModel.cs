/*
 * Mirrors a FileTransferHost's transfer state as bindable properties and as an IProgressReporter.
 * The constructor hooks one handler, OnChanged, to the host's session-opened, session-changed and
 * portion-read events, and Dispose unhooks the same three. Each event re-reads the host's state
 * and refreshes the open flag, the formatted sizes and the percentage. The IsOpened and Percent
 * setters raise ProgressChanged.
 */
using System;
using cymeRo.ViewModel;
using zensaNix;

namespace cymeRo.Recorder.ViewModel
{
    internal class FileTransferServerViewModel : ViewModelBase, IDisposable, IProgressReporter
    {
        /// <summary>
        /// Built without a host, so no events are hooked and every property keeps its default; its
        /// Progress is therefore null.
        /// </summary>
        public static readonly FileTransferServerViewModel NullObject = new FileTransferServerViewModel(null);

        private readonly FileTransferHost server;

        private bool isOpened;
        private string totalSize;
        private string currentPosition;
        private int percent;

        public FileTransferServerViewModel(FileTransferHost server)
        {
            this.server = server;
            if (server != null)
            {
                server.AddSessionOpenedHandler(OnChanged);
                server.AddSessionChangedHandler(OnChanged);
                server.AddPortionReadHandler(OnChanged);
            }
        }

        public void Dispose()
        {
            if (server != null)
            {
                server.RemoveSessionOpenedHandler(OnChanged);
                server.RemoveSessionChangedHandler(OnChanged);
                server.RemovePortionReadHandler(OnChanged);
            }
        }

        public bool IsOpened
        {
            get { return isOpened; }
            private set
            {
                // Progress depends on IsOpened as well as Percent, so both setters notify progress
                // listeners.
                if (SetPropertyValue(value, ref isOpened, nameof(IsOpened)))
                {
                    progressChangedImpl?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public string TotalSize
        {
            get { return totalSize; }
            private set { SetPropertyValue(value, ref totalSize, nameof(TotalSize)); }
        }

        public string CurrentPosition
        {
            get { return currentPosition; }
            private set { SetPropertyValue(value, ref currentPosition, nameof(CurrentPosition)); }
        }

        public int Percent
        {
            get { return percent; }
            private set
            {
                if (SetPropertyValue(value, ref percent, nameof(Percent)))
                {
                    progressChangedImpl?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        double? IProgressReporter.Progress
        {
            // Percent 25 gives 0.25; with no open session the progress is null, not 0.
            get { return IsOpened ? Percent / 100d : null; }
        }

        event EventHandler IProgressReporter.ProgressChanged
        {
            add => progressChangedImpl += value;
            remove => progressChangedImpl -= value;
        }

        private event EventHandler progressChangedImpl;

        private void OnChanged(object sender, EventArgs e)
        {
            // The update is queued through ViewModelHelper.BeginInvokeOnMainThread instead of
            // running inside the host's event call.
            ViewModelHelper.BeginInvokeOnMainThread(() =>
            {
                IsOpened = server.IsOpened;
                var total = server.TotalSize;
                var current = server.CurrentPosition;
                TotalSize = cytaRia.Formatter.RoundByteLength(total, true);
                CurrentPosition = cytaRia.Formatter.RoundByteLength(current, true);
                // A total of 0 gives 0 instead of dividing by zero; current 500 of total 2000
                // gives 500*100/2000 = 25.
                Percent = total > 0 ? (int)(current * 100 / total) : 0;
            });
        }
    }
}
