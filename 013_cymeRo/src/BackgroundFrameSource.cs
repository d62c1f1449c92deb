internal sealed partial class BackgroundFrameSource : IBackgroundHolder
{
    private readonly PixelBufferPair background;
    private readonly int width;
    private readonly int height;
    private readonly BayerPattern bayerPattern;

    public BackgroundFrameSource(PixelBufferPair background, int width, int height, BayerPattern bayerPattern)
    {
        this.background = background;
        this.width = width;
        this.height = height;
        this.bayerPattern = bayerPattern;
    }

    public PixelBufferPair Background => background;

    /// <summary>
    /// Convenience overload for callers that do not need the value returned through the out
    /// parameter.
    /// </summary>
    public void ApplyBackground(byte[] frame, int stride, byte[] output)
    {
        double unused;
        ApplyBackground(frame, stride, output, out unused);
    }
}
