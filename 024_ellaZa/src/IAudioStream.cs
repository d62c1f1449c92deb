using System;

internal interface IAudioStream : IDisposable
{
    double GetVolume();

    void SetVolume(double volume);

    void Write(byte[] buffer, int offset, int count);

    void Flush();

    int GetChannelCount();

    double GetPitch();

    int GetSampleRate();

    double GetPeak();

    double GetLevel();

    int GetBitsPerSample();

    long GetPosition();

    double GetDuration();

    long GetLength();

    double GetGain();
}

internal interface IFilterFactory
{
    IAudioStream CreateSmoother(int sampleRate, int channels, int windowSize);

    IAudioStream CreateResampler(int sourceRate, int targetRate, int channels);
}
