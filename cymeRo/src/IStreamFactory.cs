/// <summary>
/// Opens or creates audio sources for a given sample rate, bit depth and channel count.
/// </summary>
internal interface IStreamFactory
{
    IAudioSource OpenStream(int sampleRate, int bitsPerSample, int channels);
    IAudioSource CreateStream(int sampleRate, int bitsPerSample, int channels);
}
