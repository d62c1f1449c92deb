using System;
using System.Threading.Tasks;
using NAudio.Wave;
using SharpAvi.Output;

/// <summary>
/// Holds the AVI writer that the produced streams are written into.
/// </summary>
internal sealed class AviRecordingSink
    : IAudioStreamFactory
{
    private readonly AviWriter aviWriter;

    /// <summary>
    /// Initializes new instance of the <see cref="AviRecordingSink" /> class.
    /// </summary>
    /// <param name="aviWriter">AVI file, which stores the streams.</param>
    public AviRecordingSink(AviWriter aviWriter)
    {
        this.aviWriter = aviWriter;
    }

    /// <summary>
    /// Adds a PCM audio stream of the given format to the file; the samples are written as blocks.
    /// </summary>
    public Func<byte[], int, int, Task> CreateSampleWriter(WaveFormat waveFormat)
    {
        return aviWriter.AddAudioStream(waveFormat.Channels, waveFormat.SampleRate, waveFormat.BitsPerSample).WriteBlockAsync;
    }
}
