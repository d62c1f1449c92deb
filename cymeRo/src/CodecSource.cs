using System;

sealed class CodecSource : ICodec
{
    private readonly CalibrationProfile _src;
    public readonly short Kind;
    public CodecSource(ISensorCodeProvider a, IRawDataProvider b)
    {
        _src = new CalibrationProfile();
        _src.Deserialize(a.GetRawData());
        Kind = a.GetSensorCode();
    }

    public ICalibratable GetSource()
    {
        return _src;
    }

    public int Decode(byte[] _buf, int _offset, int _len, byte[] _dst)
    {
        // A block longer than the value from GetBufferSize is treated as corrupt.
        if (_len > _src.GetBufferSize())
            throw new InvalidFrameException();
        Buffer.BlockCopy(_buf, _offset, _dst, 0, _len);
        return _len;
    }
}
