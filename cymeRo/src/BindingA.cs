// Written from its one caller (ClipBuilder): no file of the first commit declares it. The bitmap counterpart of
// DualForwarder.
internal sealed class BindingA : IBitmapSink, IFrameSink
{
    private readonly IBitmapSink first;
    private readonly IBitmapSink second;

    public BindingA(IBitmapSink sink1, IBitmapSink sink2)
    {
        first = sink1;
        second = sink2;
    }

    public void Submit(IBitmapInfoProvider bitmap)
    {
        first.Submit(bitmap);
        second.Submit(bitmap);
    }
}
