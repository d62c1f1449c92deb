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
    public void SubtractBackground(byte[] frame, int stride, byte[] output)
    {
        double unused;
        SubtractBackground(frame, stride, output, out unused);
    }

    /// <summary>
    /// A raw Bayer sample within 15 of the stored background is background and becomes 0. The out value is the
    /// share of samples marked.
    /// </summary>
    public void SubtractBackground(byte[] frame, int stride, byte[] output, out double matchRatio)
    {
        matchRatio = BackgroundMarks.Mark(frame, output, background.primary, width * height, 1);
    }
}
