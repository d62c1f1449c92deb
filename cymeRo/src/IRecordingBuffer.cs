using System;

internal interface IRecordingBuffer : IDisposable
{
    int GetFrameWidth();
    int GetFrameHeight();
    double GetFrameRate();
    long TotalFrameCount { get; }
    long GetBufferedFrames();
    /// <summary>
    /// Converts the next frame; false once every frame is written.
    /// </summary>
    bool ConvertNextFrame();
    /// <summary>
    /// Copies the last converted frame, BGR24, into memory with the given stride.
    /// </summary>
    void SeekToFrame(IntPtr destination, int stride);
}
