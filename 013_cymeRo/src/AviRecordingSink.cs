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
}
