using System;
using System.Diagnostics;
using System.Globalization;

namespace cytaRia
{
    /// <summary>
    /// Writes trace messages of one named source through <see cref="TraceSource"/>, so listeners
    /// and levels are set in the application configuration.
    /// </summary>
    public class TraceWriter
    {
        readonly TraceSource source;

        /// <summary>
        /// Creates a writer named by the full name of the type.
        /// </summary>
        public TraceWriter(Type type)
            : this(type.FullName)
        {
        }

        public TraceWriter(string name)
        {
            source = new TraceSource(name, SourceLevels.All);
            // Every writer writes to the program-wide listeners, so a listener added there (the log
            // window) receives the messages of all writers.
            source.Listeners.Clear();
            source.Listeners.Add(TraceListeners.Instance);
        }

        public string Name {
            get { return source.Name; }
        }

        public void Information(string format, params object[] args)
        {
            Write(TraceEventType.Information, null, format, args);
        }

        public void Information(Exception exception, string format, params object[] args)
        {
            Write(TraceEventType.Information, exception, format, args);
        }

        public void Warning(string format, params object[] args)
        {
            Write(TraceEventType.Warning, null, format, args);
        }

        public void Warning(Exception exception)
        {
            Write(TraceEventType.Warning, exception, null, null);
        }

        public void Warning(Exception exception, string format, params object[] args)
        {
            Write(TraceEventType.Warning, exception, format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write(TraceEventType.Error, null, format, args);
        }

        public void Error(Exception exception)
        {
            Write(TraceEventType.Error, exception, null, null);
        }

        public void Error(Exception exception, string format, params object[] args)
        {
            Write(TraceEventType.Error, exception, format, args);
        }

        void Write(TraceEventType eventType, Exception exception, string format, object[] args)
        {
            // A message without arguments is written as it is, so braces in it need no escaping.
            string message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            if (exception != null)
            {
                message = message == null ? exception.ToString() : message + Environment.NewLine + exception;
            }
            source.TraceEvent(eventType, 0, message);
        }
    }

    /// <summary>
    /// Hands every message on to the listeners of <see cref="Trace.Listeners"/> as they are at the
    /// time of the message.
    /// </summary>
    sealed class TraceListeners : TraceListener
    {
        public static readonly TraceListeners Instance = new TraceListeners();

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            foreach (TraceListener listener in Trace.Listeners)
            {
                listener.TraceEvent(eventCache, source, eventType, id, message);
            }
        }

        public override void Write(string message)
        {
            foreach (TraceListener listener in Trace.Listeners)
            {
                listener.Write(message);
            }
        }

        public override void WriteLine(string message)
        {
            foreach (TraceListener listener in Trace.Listeners)
            {
                listener.WriteLine(message);
            }
        }
    }
}
