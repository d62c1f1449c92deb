/*
 * Carries the progress or outcome of a recording: file name and size, bytes written and queued,
 * write-buffer occupancy, write byte rate, duration, frame count, statistics, any exception and a
 * completion flag. Every member is a plain field with no validation or derived value. Handlers
 * therefore see exactly what the raiser stored, and unset members keep their defaults: null, zero,
 * false or DateTime.MinValue.
 */
using cymeRo.Base.Statistics;
using System;

namespace cymeRo.Recorder.Managers
{
  [Serializable]
  internal sealed class RecordingEventArgs : EventArgs
  {
    private string fileName;
    private long fileSize;
    private DateTime timestamp;
    private long bytesWritten;
    /// <summary>
    /// Held separately from bytesWritten; nothing here keeps the two consistent or derives one from
    /// the other.
    /// </summary>
    private long bytesQueued;
    /// <summary>
    /// No range check is made on this value.
    /// </summary>
    private double writeBufferOccupancy;
    private long writingByteRate;
    private TimeSpan duration;
    private int frameCount;
    /// <summary>
    /// The reference is stored as given and may be null.
    /// </summary>
    private VideoRecordStatistics statistics;
    /// <summary>
    /// Null unless the raiser calls SetException.
    /// </summary>
    private Exception exception;
    private bool completed;

    public string FileName
    {
      get => this.fileName;
      set => this.fileName = value;
    }

    public long FileSize
    {
      get => this.fileSize;
      set => this.fileSize = value;
    }

    public DateTime GetTimestamp() => this.timestamp;

    public void SetTimestamp(DateTime value)
    {
      this.timestamp = value;
    }

    public long GetBytesWritten() => this.bytesWritten;

    public void SetBytesWritten(long value)
    {
      this.bytesWritten = value;
    }

    public long GetBytesQueued() => this.bytesQueued;

    public void SetBytesQueued(long value)
    {
      this.bytesQueued = value;
    }

    public double WriteBufferOccupancy
    {
      get => this.writeBufferOccupancy;
      set => this.writeBufferOccupancy = value;
    }

    public long WritingByteRate
    {
      get => this.writingByteRate;
      set => this.writingByteRate = value;
    }

    public TimeSpan Duration
    {
      get => this.duration;
      set => this.duration = value;
    }

    public int GetFrameCount() => this.frameCount;

    public void SetFrameCount(int value)
    {
      this.frameCount = value;
    }

    public VideoRecordStatistics Statistics
    {
      get => this.statistics;
      set => this.statistics = value;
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
