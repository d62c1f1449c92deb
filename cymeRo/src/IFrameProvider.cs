internal interface IFrameProvider
{
    /// <summary>
    /// Gives the number of channels and the background image.
    /// </summary>
    int GetChannelCount();
    PixelBufferPair GetBackgroundImage();
    /// <summary>
    /// Takes one more frame into the background.
    /// </summary>
    void ProcessFrame(byte[] frame);
}
