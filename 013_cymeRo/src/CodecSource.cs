using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

sealed class CodecSource : ICodec
{
    private readonly StreamSettings _src;
    public readonly short Kind;
    public CodecSource(IKeyedItem a, IByteSource b)
    {
        _src = new StreamSettings();
        _src.FromBytes(a.GetBytes());
        Kind = a.GetKey();
    }

    public IFrameInfo GetSource()
    {
        return _src;
    }

    public int CopyBlock(byte[] _buf, int _offset, int _len, byte[] _dst)
    {
        // A block longer than the value from GetSequenceNumber is treated as corrupt.
        if (_len > _src.GetSequenceNumber())
            throw new CorruptDataException();
        Buffer.BlockCopy(_buf, _offset, _dst, 0, _len);
        return _len;
    }
}
