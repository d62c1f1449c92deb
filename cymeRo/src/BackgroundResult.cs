/// <summary>
/// Passes each buffer to the copier as both source and destination; buffers flagged skip are
/// dropped without a copy.
/// </summary>
internal sealed class BackgroundResult : IBufferWriter
{
    private readonly IBackgroundProcessor copier;

    public BackgroundResult(IBackgroundProcessor copier)
    {
        this.copier = copier;
    }

    public void WriteBuffer(byte[] buffer, bool skip)
    {
        if (skip) return;

        copier.ProcessBackground(buffer, buffer);
    }
}
