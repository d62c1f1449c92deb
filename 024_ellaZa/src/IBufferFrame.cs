using System;
using cytaRia.Imaging;

internal interface IBufferFrame
{
    byte[] GetBuffer();

    void Unlock();

    void UseBuffer(Action<byte[]> action);
}

internal interface IBitmapFrame : IBufferFrame
{
    BitmapInfo GetBitmapInfo();
}

internal interface IBufferedFrame : IBufferFrame
{
    IFrameMetadata GetFrameMetadata();
}

internal interface IBitmapSource
{
    BitmapFormat GetFormat();

    void SetBuffer(IBufferFrame buffer);

    IBitmapFrame GetBitmapFrame();

    IBufferFrame GetBufferFrame();
}
