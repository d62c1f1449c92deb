using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using zensaNix;

namespace cymeRo.ViewModel
{
    /// <summary>
    /// The log window: collects the program's trace messages (every TraceWriter writes to the
    /// program-wide trace listeners) while it is open, and saves all or the chosen ones to a file.
    /// </summary>
    internal sealed class TraceWindowViewModel : ViewModelBase, IDisposable
    {
        private readonly ObservableCollection<string> traceMessages = new ObservableCollection<string>();
        private readonly MessageListener listener;
        private readonly DelegateCommand saveCommand;
        private readonly DelegateCommand closeCommand;
        private string fileName;

        public TraceWindowViewModel()
        {
            listener = new MessageListener(this, SynchronizationContext.Current);
            Trace.Listeners.Add(listener);
            saveCommand = new DelegateCommand(p => Save((IEnumerable<string>)p), null);
            closeCommand = new DelegateCommand(() => Close?.Invoke(this, EventArgs.Empty));
        }

        public ObservableCollection<string> TraceMessages => traceMessages;

        /// <summary>
        /// The file the messages are saved to, chosen in the window.
        /// </summary>
        public string FileName
        {
            get { return fileName; }
            set { SetPropertyValue(value, ref fileName, nameof(FileName)); }
        }

        /// <summary>
        /// Saves the messages given as parameter, or all of them when it is null; the window is first
        /// asked to choose the file.
        /// </summary>
        public ICommand SaveCommand => saveCommand;

        public ICommand CloseCommand => closeCommand;

        /// <summary>
        /// The window chooses the file; cancelling it cancels the save.
        /// </summary>
        public event EventHandler<CancelEventArgs> Browse;

        public event EventHandler Close;

        private void Save(IEnumerable<string> messages)
        {
            var args = new CancelEventArgs();
            Browse?.Invoke(this, args);
            if (!args.Cancel)
            {
                File.WriteAllLines(FileName, (messages ?? traceMessages).ToArray());
            }
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(listener);
        }

        /// <summary>
        /// Adds each message as one line on the thread that opened the window.
        /// </summary>
        private sealed class MessageListener : TraceListener
        {
            private readonly TraceWindowViewModel owner;
            private readonly SynchronizationContext context;

            public MessageListener(TraceWindowViewModel owner, SynchronizationContext context)
            {
                this.owner = owner;
                this.context = context;
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            {
                WriteLine(string.Format("{0:HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, eventType, source, message));
            }

            public override void Write(string message)
            {
                WriteLine(message);
            }

            public override void WriteLine(string message)
            {
                context.PostOrCall(() => owner.traceMessages.Add(message));
            }
        }
    }
}
