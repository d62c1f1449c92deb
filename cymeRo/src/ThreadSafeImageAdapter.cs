/*
 * Adapts a bitmap info provider to the thread-safe image interface: locking returns its bytes,
 * unlocking resets it.
 */
using zensaNix.VideoPanel;

internal sealed class ThreadSafeImageAdapter : IThreadSafeImage
{
    private readonly IBitmapInfoProvider provider;

    public ThreadSafeImageAdapter(IBitmapInfoProvider provider)
    {
        this.provider = provider;
    }

    public byte[] LockBits()
    {
        return provider.GetBytes();
    }

    public void UnlockBits()
    {
        provider.Reset();
    }
}
