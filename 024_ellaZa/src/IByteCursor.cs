using System;

internal interface IByteCursor : IDisposable
{
    int GetLength();

    void TryReadByte(int index, out byte value);

    void ReadByteInto(int index, ref byte value);

    void Reset();

    IByteCursor Clone();
}
