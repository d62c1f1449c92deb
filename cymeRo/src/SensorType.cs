/// <summary>
/// Sensor kinds stored as short values and numbered from 1.
/// </summary>
internal enum SensorType : short
{
    Color = 1,
    Depth = 2,
    Sound = 3,
    Skeleton = 4,
    Gyro = 5
}
