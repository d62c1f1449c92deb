internal sealed class PaddedTransform : ITransformBlock
{
    private readonly ITransformBlock _stream;
    private readonly int _minSize;

    public PaddedTransform(ITransformBlock stream, int minSize)
    {
        _stream = stream;
        _minSize = minSize;
    }
    public int TransformBlock(byte[] frameData, int frameSize, int frameIndex, byte[] buffer, int offset)
    {
        return _stream.TransformBlock(frameData, frameSize, frameIndex, buffer, offset);
    }

    public int TransformFinalBlock(byte[] frameData, int frameSize, int frameIndex, byte[] buffer, int offset)
    {
        // TransformFinalBlock always reports _minSize bytes. A shorter or negative result is zero-filled from
        // index result up to _minSize, so buffer must hold at least _minSize bytes.
        var result = _stream.TransformFinalBlock(frameData, frameSize, frameIndex, buffer, offset);
        if (result < _minSize)
        {
            result = System.Math.Max(0, result);
            System.Array.Clear(buffer, result, _minSize - result);
        }
        return _minSize;
    }
}
