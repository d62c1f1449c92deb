using System;

internal interface IRecordingBuffer : IDisposable
{
    int GetFrameWidth();
    int GetFrameHeight();
    double GetFrameRate();
    long TotalFrameCount { get; }
    long GetBufferedFrames();
    bool IsEndOfStream();
    /// <summary>
    /// Moves to the given frame index.
    /// </summary>
    void SeekToFrame(IntPtr position, int frameIndex);
}
