using System;

/// <summary>
/// Background marking of frames of whole-byte pixels: a pixel whose bytes are all within Tolerance of the stored
/// background is written as all zero, and restoring puts the background back into all-zero pixels.
/// </summary>
internal static class BackgroundMarks
{
    private const int Tolerance = 15;

    /// <summary>
    /// Returns the share of pixels marked.
    /// </summary>
    public static double Mark(byte[] source, byte[] destination, byte[] background, int pixels, int bytesPerPixel)
    {
        int matched = 0;
        for (int p = 0, i = 0; p < pixels; p++, i += bytesPerPixel)
        {
            bool same = true;
            for (int b = 0; b < bytesPerPixel && same; b++)
                same = Math.Abs(source[i + b] - background[i + b]) <= Tolerance;
            if (same)
                matched++;
            for (int b = 0; b < bytesPerPixel; b++)
                destination[i + b] = same ? (byte)0 : source[i + b];
        }
        return pixels == 0 ? 0 : (double)matched / pixels;
    }

    public static void Restore(byte[] source, byte[] destination, byte[] background, int pixels, int bytesPerPixel)
    {
        for (int p = 0, i = 0; p < pixels; p++, i += bytesPerPixel)
        {
            bool marked = true;
            for (int b = 0; b < bytesPerPixel && marked; b++)
                marked = source[i + b] == 0;
            for (int b = 0; b < bytesPerPixel; b++)
                destination[i + b] = marked ? background[i + b] : source[i + b];
        }
    }
}
