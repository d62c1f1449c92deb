/*
 * Presents uncompressed sound as a sensor device whose frame reading is a plain byte copy. Its
 * device info carries the uncompressed-sound codec code and the serialized volume dimensions.
 */
using System;
using ellaZa.Codecs;

internal sealed class UncompressedSoundCodec : ISensorDevice
{
    private readonly VolumeDimensions dimensions;

    private readonly IDeviceInfo deviceInfo;

    private readonly CodecTypeId codecType;

    public UncompressedSoundCodec(VolumeDimensions dimensions, IDeviceInfo deviceInfo = null)
    {
        this.dimensions = dimensions;
        this.deviceInfo = deviceInfo;
        codecType = CodecTypeId.SoundUncompressed;
    }

    public IResolutionInfo GetAudioStream()
    {
        return dimensions;
    }

    public SensorType GetSensorType()
    {
        return SensorType.Sound;
    }

    public DeviceInfo4 GetDeviceInfo()
    {
        DeviceInfo4 val = new DeviceInfo4(deviceInfo);
        val.SetSensorCode((short)codecType);
        val.SetPayload(dimensions.Serialize());
        return val;
    }

    public ByteBlock GetSensorFormat()
    {
        // Returns a new default ByteBlock, since there is no format data.
        return new ByteBlock();
    }

    public bool IsSensorReady()
    {
        return true;
    }

    public int ReadFrameData(byte[] source, int length, byte[] destination)
    {
        // The destination must hold length bytes. Output length always equals input length.
        Buffer.BlockCopy(source, 0, destination, 0, length);
        return length;
    }
}
