using System;

internal abstract class ByteSourceBase
{
    public abstract byte ReadByte();
}

internal struct GridPoint
{
    public int X;
    public int Y;
}

internal struct TimedPayload
{
    public TimeSpan Timestamp;
    public byte[] Payload;
}

internal enum YuvFormat : int
{
    Unknown = 0,
    Yuv422 = 1,
    Yuy2 = 1,
    Yuyv = 1,
    I420 = 2,
}

internal enum BayerPattern : int
{
    Unknown = 0,
    Rggb = 1,
    Grbg = 2,
}
