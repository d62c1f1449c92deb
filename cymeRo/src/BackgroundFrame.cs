/// <summary>
/// Undoes a stored background on frame data: ProcessBackground passes source, destination and the
/// primary background buffer to BackgroundMarks.Restore with width * height elements and a final
/// argument of 1. The Bayer pattern is stored but not used here.
/// </summary>
sealed class BackgroundFrame : IBackgroundProcessor
{
    readonly PixelBufferPair background;
    readonly int width;
    readonly int height;
    readonly BayerPattern pattern;

    public BackgroundFrame(PixelBufferPair background, int width, int height, BayerPattern format)
    {
        this.background = background;
        this.width = width;
        this.height = height;
        pattern = format;
    }

    public PixelBufferPair Background
    {
        get
        {
            return background;
        }
    }

    public void ProcessBackground(byte[] source, byte[] destination)
    {
        BackgroundMarks.Restore(source, destination, background.primary, width * height, 1);
    }
}
