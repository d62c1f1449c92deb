/// <summary>
/// Holds a background image pair and processes a source frame into a destination buffer.
/// </summary>
internal interface IBackgroundProcessor
{
    PixelBufferPair Background { get; }
    void ProcessBackground(byte[] source, byte[] destination);
}
