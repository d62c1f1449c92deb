/*
 * Pairs volume dimensions, deserialized from the provider's raw data at construction, with the
 * provider's sensor code. Decoding copies the bytes unchanged.
 */
using System;

internal sealed class ChunkBuffer : ICodec
{
    private readonly VolumeDimensions dimensions;

    public readonly short channelId;

    public ChunkBuffer(ISensorCodeProvider provider, IRawDataProvider rawDataProvider)
    {
        this.dimensions = new VolumeDimensions();
        this.dimensions.Deserialize(provider.GetRawData());
        this.channelId = provider.GetSensorCode();
    }

    public IResolutionInfo GetBuffer()
    {
        return this.dimensions;
    }

    /// <summary>
    /// Copies count bytes from source at offset into the start of destination and reports count as
    /// the decoded length. Destination must hold at least count bytes.
    /// </summary>
    public int Decode(byte[] source, int offset, int count, byte[] destination)
    {
        Buffer.BlockCopy(source, offset, destination, 0, count);
        return count;
    }
}
