/*
 * Presents a calibration profile as a gyro sensor device. Its device info carries the
 * GyroQuaternion codec id and the serialized profile as payload. It always reports ready and gives
 * an empty sensor format. ReadFrameData copies the first frameSize bytes of a frame unchanged into
 * the buffer and returns that count.
 */
using ellaZa.Codecs;

internal sealed class GyroQuaternionCodec : ISensorDevice
{
    private readonly CalibrationProfile _profile;
    private readonly IDeviceInfo _deviceInfo;
    private readonly CodecTypeId _sourceCodec;

    public GyroQuaternionCodec(CalibrationProfile profile, IDeviceInfo deviceInfo = null)
    {
        _profile = profile;
        _deviceInfo = deviceInfo;
        _sourceCodec = CodecTypeId.GyroQuaternion;
    }

    public ICalibratable GetSource()
    {
        return _profile;
    }

    public SensorType GetSensorType()
    {
        return SensorType.Gyro;
    }

    public DeviceInfo4 GetDeviceInfo()
    {
        var result = new DeviceInfo4(_deviceInfo);
        result.SetSensorCode((short)_sourceCodec);
        result.SetPayload(_profile.Serialize());
        return result;
    }

    public ByteBlock GetSensorFormat()
    {
        return new ByteBlock();
    }

    public bool IsSensorReady()
    {
        return true;
    }

    public int ReadFrameData(byte[] frame, int frameSize, byte[] buffer)
    {
        System.Buffer.BlockCopy(frame, 0, buffer, 0, frameSize);
        return frameSize;
    }
}
