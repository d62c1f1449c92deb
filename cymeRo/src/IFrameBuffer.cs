/*
 * Holds frame bytes, can be reset, and notifies subscribed handlers with byte arrays.
 */
using System;

internal interface IFrameBuffer
{
    byte[] GetBytes();
    void Reset();
    void Subscribe(Action<byte[]> handler);
}
