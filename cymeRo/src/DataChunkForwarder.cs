/*
 * Passes each completed buffer to the wrapped device's background subtraction, giving the same
 * array as input and output; incomplete buffers are ignored.
 */
using cytaRia;
using cymeRo.Core;

sealed class DataChunkForwarder : IBufferWriter
{
    private readonly IBackgroundHolder device;

    public DataChunkForwarder(IBackgroundHolder baseDevice)
    {
        device = baseDevice;
    }

    public void WriteBuffer(byte[] data, bool completed)
    {
        if (completed)
        {
            device.SubtractBackground(data, data.Length, data);
        }
    }
}
