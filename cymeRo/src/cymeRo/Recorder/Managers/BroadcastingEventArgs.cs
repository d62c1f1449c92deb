/*
 * Carries the details of a broadcast event: a time stamp, a duration, any exception and a
 * completion flag. These are plain fields with no checks.
 */
using System;

namespace cymeRo.Recorder.Managers
{
  [Serializable]
  internal sealed class BroadcastingEventArgs : EventArgs
  {
    private DateTime timestamp;
    private TimeSpan duration;
    private Exception exception;
    /// <summary>
    /// Stays false until SetCompleted is called.
    /// </summary>
    private bool completed;

    public DateTime GetTimestamp() => this.timestamp;

    public void SetTimestamp(DateTime value)
    {
      this.timestamp = value;
    }

    public TimeSpan Duration
    {
      get => this.duration;
      set => this.duration = value;
    }

    public Exception GetException() => this.exception;

    public void SetException(Exception value)
    {
      this.exception = value;
    }

    public bool GetCompleted() => this.completed;

    public void SetCompleted(bool value)
    {
      this.completed = value;
    }
  }
}
