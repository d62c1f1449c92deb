/// <summary>
/// Sensor exposing its type, device info, format block and readiness, and reading frame data into a
/// destination.
/// </summary>
internal interface ISensorDevice
{
    SensorType GetSensorType();
    DeviceInfo4 GetDeviceInfo();
    ByteBlock GetSensorFormat();
    int ReadFrameData(byte[] source, int length, byte[] destination);
    bool IsSensorReady();
}
