/*
 * Guards a byte array with one lock: Subscribe holds it while the callback runs, and GetBytes
 * takes it until Reset releases it.
 */
using System;
using System.Threading;

internal class SyncByteBuffer : IFrameBuffer
{
    private readonly byte[] data;
    private readonly object syncRoot = new object();

    public SyncByteBuffer(byte[] data)
    {
        this.data = data;
    }

    public SyncByteBuffer(int size) : this(new byte[size])
    {
    }

    public int Size
    {
        get { return data.Length; }
    }

    public void Subscribe(Action<byte[]> action)
    {
        lock (syncRoot)
        {
            action(data);
        }
    }

    /// <summary>
    /// Must be paired with Reset on the same thread, because Monitor.Exit requires the thread that
    /// owns the lock.
    /// </summary>
    public byte[] GetBytes()
    {
        Monitor.Enter(syncRoot);
        return data;
    }

    public void Reset()
    {
        Monitor.Exit(syncRoot);
    }
}
