/// <summary>
/// Deserializes a keyed item's bytes into a VolumeDescriptor, which GetBuilder returns, and keeps
/// the item's key as Tag; CopyChunk copies count bytes from source at offset to the start of
/// destination and returns count.
/// </summary>
internal sealed class SegmentRecord : ICodec
{
    private readonly VolumeDescriptor descriptor;

    public readonly short Tag;

    public SegmentRecord(IKeyedItem item, IByteSource payload)
    {
        this.descriptor = new VolumeDescriptor();
        this.descriptor.Deserialize(item.GetBytes());
        this.Tag = item.GetKey();
    }

    public IRectangle GetBuilder()
    {
        return this.descriptor;
    }

    public int CopyChunk(byte[] source, int offset, int count, byte[] destination)
    {
        System.Buffer.BlockCopy(source, offset, destination, 0, count);
        return count;
    }
}
