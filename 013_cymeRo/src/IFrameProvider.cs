internal interface IFrameProvider
{
    /// <summary>
    /// Gives the number of channels and the background image.
    /// </summary>
    int GetChannelCount();
    PixelBufferPair GetBackgroundImage();
}
