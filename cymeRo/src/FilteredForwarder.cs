/*
 * One stage of a bitmap pipeline. Each submitted bitmap may be transformed by the processor and is
 * then handed to the next sink.
 */
using System;
using cytaRia;

internal sealed class FilteredForwarder : IBitmapSink, IFrameSink, IDisposable
{
    private readonly IBitmapSink mNextSink;
    private readonly IBitmapProcessor mProcessor;

    public FilteredForwarder(IBitmapSink nextSink, IBitmapProcessor processor)
    {
        mNextSink = nextSink;
        mProcessor = processor;
    }

    public void Dispose()
    {
        // Disposal reaches both the next sink and the processor, so this stage owns both.
        DisposableHelper.SafeDispose(mNextSink, mProcessor);
    }

    public void Submit(IBitmapInfoProvider bitmap)
    {
        // With no processor, or when ProcessBitmap returns null, the original bitmap passes on
        // unchanged.
        IBitmapInfoProvider nextBitmap = mProcessor?.ProcessBitmap(bitmap) ?? bitmap;
        mNextSink.Submit(nextBitmap);
    }
}
