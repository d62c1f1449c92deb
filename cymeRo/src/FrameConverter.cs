using System;

using cytaRia.Imaging;

internal sealed partial class FrameConverter
    : IBackgroundHolder
{
    private readonly int numPlayers;
    private readonly int paletteOffset;
    private readonly PixelBufferPair background;
    private readonly BitmapFormat dictionary;

    /// <summary>
    /// Initializes new instance of the <see cref="FrameConverter" /> class.
    /// </summary>
    public FrameConverter(
        PixelBufferPair background,
        BitmapFormat dictionary,
        int actorCount,
        int equalizationPaletteOffset)
    {
        this.background = background;
        this.dictionary = dictionary;
        this.numPlayers = actorCount;
        this.paletteOffset = equalizationPaletteOffset;
    }

    /// <summary>
    /// Gets the background image data.
    /// </summary>
    public PixelBufferPair Background => this.background;

    public BitmapFormat GetFormat()
    {
        return this.dictionary;
    }

    public void SubtractBackground(byte[] buffer, int offset, byte[] colorDictionary1To4)
    {
        // Convenience overload that discards the extra output value.
        this.SubtractBackground(buffer, offset, colorDictionary1To4, out double dummy);
    }

    /// <summary>
    /// A pixel whose every byte is within 15 of the stored background is background and becomes all zero. Here
    /// numPlayers and paletteOffset hold the frame's width and height.
    /// </summary>
    public void SubtractBackground(byte[] buffer, int offset, byte[] colorDictionary1To4, out double matchRatio)
    {
        matchRatio = BackgroundMarks.Mark(buffer, colorDictionary1To4, this.background.primary, this.numPlayers * this.paletteOffset, this.dictionary.BytesPerPixel());
    }

    internal static void GetPixelCodes(BitmapFormat dictionary, out byte mask, out byte shift, out byte intOffsetShift)
    {
        switch (dictionary)
        {
            // Each format maps to fixed mask, shift and offset codes; Indexed4Bits and Gray4Bits
            // share the same codes.
            case BitmapFormat.Indexed2Bits: mask = 1; shift = 254; intOffsetShift = 2; break;
            case BitmapFormat.Indexed4Bits:
            case BitmapFormat.Gray4Bits: mask = 2; shift = 254; intOffsetShift = 1; break;
            // Any other format is rejected, so callers must only pass the indexed or gray formats
            // listed above.
            default: throw new NotSupportedException(EncryptedResourceLoader.GetString(382291396) + dictionary.ToString() + EncryptedResourceLoader.GetString(382291439));
        }
    }
}
