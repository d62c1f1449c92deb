/// <summary>
/// Sized byte sink that takes writes, flushes, and attaches to a segmented Float4Block array.
/// </summary>
internal interface IBufferSink
{
    int GetWidth();
    int GetHeight();
    void Flush();
    void Write(byte[] buffer, int offset, int count);
    void Attach(SegmentedArray<Float4Block> target);
}
