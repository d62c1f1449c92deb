/// <summary>
/// Fills background into depth data: each two-byte sample whose two bytes are both zero takes the
/// matching bytes from the stored primary background buffer.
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

    /// <summary>
    /// Depth samples marked as background (0) get the stored background depth back.
    /// </summary>
    public void ProcessBackground(byte[] source, byte[] destination)
    {
        byte[] reference = background.primary;
        // The background buffer's length bounds the loop, so source and destination must be at
        // least as long; an odd trailing byte is skipped.
        for (int i = 0; i + 1 < reference.Length; i += 2)
        {
            bool marked = source[i] == 0 && source[i + 1] == 0;
            destination[i] = marked ? reference[i] : source[i];
            destination[i + 1] = marked ? reference[i + 1] : source[i + 1];
        }
    }
}
