internal interface IFrameProvider
{
    /// <summary>
    /// Gives the frame size in bytes and the background image.
    /// </summary>
    int GetFrameSize();
    PixelBufferPair GetBackgroundImage();
    /// <summary>
    /// Takes one more frame into the background.
    /// </summary>
    void ProcessFrame(byte[] frame);
}
