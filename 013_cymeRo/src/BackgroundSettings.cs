/// <summary>
/// Holds a fixed background pair that cannot be changed after construction.
/// </summary>
internal sealed class BackgroundSettings : IBackgroundProcessor
{
    private PixelBufferPair background;

    public BackgroundSettings(PixelBufferPair background)
    {
        Background = background;
    }

    public PixelBufferPair Background
    {
        get { return background; }
        private set { background = value; }
    }
}
