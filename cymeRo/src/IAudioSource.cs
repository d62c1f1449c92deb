/*
 * Disposable audio stream contract: samples go in as byte ranges, and position, format, duration,
 * volume, pitch, length, offset and latency are read back.
 */
using System;

internal interface IAudioSource : IDisposable
{
    double GetPosition();
    void SetPosition(double position);
    void WriteSamples(byte[] buffer, int offset, int count);
    void Finish();
    int GetBitsPerSample();
    double GetDuration();
    int GetSampleRate();
    double GetVolume();
    double GetPitch();
    int GetChannels();
    long GetLength();
    double GetTimeOffset();
    long GetBytePosition();
    double GetLatency();
}
