/*
 * Encodes frames at a given quality, reports a buffer size for a BitmapInfo, and reads chunks by
 * index.
 */
using System;
using cytaRia.Imaging;

internal interface IFrameEncoder
{
    int EncodeFrame(byte[] source, int offset, BitmapInfo bitmapInfo, int quality, byte[] destination);
    IntPtr GetBufferSize(BitmapInfo bitmapInfo);
    int ReadChunk(int index, byte[] buffer);
}
