/*
 * Presents a skeleton source as a sensor device. Its device info carries the Skeleton codec code
 * and the source's bytes, its sensor format is the serialized layout given through SetLayout, and
 * frame data is copied through unchanged.
 */
using ellaZa.Codecs;
using System;

internal sealed class SkeletonCodec : ISensorDevice
{
    private readonly SkeletonConfig _source;
    private readonly CodecTypeId _codecType;
    private readonly IDeviceInfo _deviceInfo;
    /// <summary>
    /// This is null until SetLayout is called, and GetSensorFormat then sets null data on the
    /// block.
    /// </summary>
    private SkeletonDataSet _layout;

    public SkeletonCodec(SkeletonConfig source, IDeviceInfo deviceInfo)
    {
        _source = source;
        _deviceInfo = deviceInfo;
        _codecType = CodecTypeId.Skeleton;
    }

    public ISkeletonSource GetSource()
    {
        return _source;
    }

    public SkeletonDataSet GetLayout()
    {
        return _layout;
    }

    public void SetLayout(SkeletonDataSet layout)
    {
        _layout = layout;
    }

    public SensorType GetSensorType()
    {
        return SensorType.Skeleton;
    }

    public DeviceInfo4 GetDeviceInfo()
    {
        var info = new DeviceInfo4(_deviceInfo);
        info.SetSensorCode((short) _codecType);
        info.SetPayload(_source.ToBytes());
        return info;
    }

    public ByteBlock GetSensorFormat()
    {
        var block = new ByteBlock();
        block.SetData(_layout?.Serialize());
        return block;
    }

    public bool IsSensorReady()
    {
        return true;
    }

    public int ReadFrameData(byte[] source, int length, byte[] destination)
    {
        // Copies the first length bytes as they are and returns length; BlockCopy throws
        // ArgumentException if either array is shorter than length.
        Buffer.BlockCopy(source, default(int), destination, default(int), length);
        return length;
    }
}
