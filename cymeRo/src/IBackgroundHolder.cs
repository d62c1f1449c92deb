internal interface IBackgroundHolder
{
    /// <summary>
    /// Background image pair.
    /// </summary>
    PixelBufferPair Background { get; }
    /// <summary>
    /// Writes the first length bytes of source to destination with the pixels that match Background marked as
    /// background (the mark its IBackgroundProcessor twin restores).
    /// </summary>
    void SubtractBackground(byte[] source, int length, byte[] destination);
    /// <summary>
    /// The same, also giving the share of pixels marked.
    /// </summary>
    void SubtractBackground(byte[] source, int length, byte[] destination, out double matchRatio);
}
