/// <summary>
/// Color gets FrameIndexRemapper, Skeleton gets TakeTrimmer, every other sensor type gets a
/// DataPointHandler.
/// </summary>
internal sealed class ModelFactory
{
	public IFrameMapper Create(SensorType sensorType)
	{
		if (sensorType == SensorType.Color)
			return new FrameIndexRemapper();
		if (sensorType == SensorType.Skeleton)
			return new TakeTrimmer();
		return new DataPointHandler();
	}
}
