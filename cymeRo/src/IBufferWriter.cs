/// <summary>
/// Receives byte buffers one at a time, with a flag marking the last one.
/// </summary>
internal interface IBufferWriter
{
    void WriteBuffer(byte[] buffer, bool isLast);
}
