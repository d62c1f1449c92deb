internal class SampleBuffer : IFrameProvider
{
    private int frameSize;
    private readonly int[] offsets;
    private readonly byte[] colorBuf;
    private int position;

    public SampleBuffer(int size)
    {
        SetFrameSize(size);
        offsets = new int[size];
        colorBuf = new byte[size];
    }

    public int GetFrameSize()
    {
        return frameSize;
    }

    /// <summary>
    /// Adds the frame's bytes to the running sums; the frame must hold GetFrameSize bytes.
    /// </summary>
    public void ProcessFrame(byte[] frame)
    {
        for (int i = 0; i < frameSize; i++)
            offsets[i] += frame[i];
        position++;
    }

    /// <summary>
    /// The background is the mean of the frames seen, byte by byte; without a frame there is none.
    /// </summary>
    public PixelBufferPair GetBackgroundImage()
    {
        if (position == 0)
            return PixelBufferPair.Empty;
        for (int i = 0; i < frameSize; i++)
            colorBuf[i] = (byte)(offsets[i] / position);
        return new PixelBufferPair((byte[])colorBuf.Clone(), null);
    }

    private void SetFrameSize(int value)
    {
        frameSize = value;
    }
}
