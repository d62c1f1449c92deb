/// <summary>
/// Device info with raw data plus a short sensor code, the same underlying type as SensorType.
/// </summary>
internal interface ISensorCodeProvider : IRawDataProvider, IDeviceInfo
{
    short GetSensorCode();
}
