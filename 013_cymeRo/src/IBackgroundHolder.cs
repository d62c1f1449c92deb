internal interface IBackgroundHolder
{
    /// <summary>
    /// Background image pair.
    /// </summary>
    PixelBufferPair Background { get; }
}
