using cytaRia.Imaging;
using System;

/// <summary>
/// Passes each buffer to the copier as both source and destination; buffers flagged skip are
/// dropped without a copy.
/// </summary>
internal sealed class BackgroundResult : IBufferSink
{
    private readonly IImageCopier copier;

    public BackgroundResult(IImageCopier copier)
    {
        this.copier = copier;
    }

    public void Submit(byte[] buffer, bool skip)
    {
        if (skip) return;

        copier.Copy(buffer, buffer);
    }
}
