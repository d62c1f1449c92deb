using System.Linq;

/// <summary>
/// The per-pixel arrays hold half as many entries as the frame has bytes.
/// </summary>
sealed class PixelBuffer : IFrameProvider
{
    readonly int frameSize;
    readonly ushort[] values;
    readonly int[] sums;
    readonly int[] counts;

    public PixelBuffer(int frameSize)
    {
        this.frameSize = frameSize;

        // An odd frame size rounds down.
        int size = frameSize / 2;

        values = new ushort[size];
        sums = new int[size];
        counts = new int[size];
    }

    public int GetFrameSize()
    {
        return frameSize;
    }

    /// <summary>
    /// Adds each pixel's 16-bit depth to its sum; 0 (no depth) is left out.
    /// </summary>
    public void ProcessFrame(byte[] frame)
    {
        for (int i = 0; i < sums.Length; i++)
        {
            int depth = System.BitConverter.ToUInt16(frame, i * 2);
            if (depth == 0)
                continue;
            sums[i] += depth;
            counts[i]++;
        }
    }

    /// <summary>
    /// The background is each pixel's mean depth over the frames that had one, 0 where none had; without a frame
    /// there is none.
    /// </summary>
    public PixelBufferPair GetBackgroundImage()
    {
        if (counts.All(c => c == 0))
            return PixelBufferPair.Empty;
        for (int i = 0; i < values.Length; i++)
            values[i] = (ushort)(counts[i] == 0 ? 0 : sums[i] / counts[i]);
        var image = new byte[values.Length * 2];
        System.Buffer.BlockCopy(values, 0, image, 0, image.Length);
        return new PixelBufferPair(image, null);
    }
}
