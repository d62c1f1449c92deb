using System;

internal sealed class ImageCodec : ICodec
{
	private readonly SkeletonConfig _modelConfig;
	private readonly SkeletonDataSet _dataSet;
	public readonly short Version;

	public ImageCodec(ISensorCodeProvider item, IRawDataProvider data)
	{
		_modelConfig = new SkeletonConfig(default(zalleLixSkeletonModels.SkeletonModel));
		_modelConfig.FromBytes(item.GetRawData());
		Version = item.GetSensorCode();

		_dataSet = new SkeletonDataSet();
		// With null or empty data the data set stays as freshly constructed and is never
		// deserialized.
		if (data != null)
		{
			if (data.GetRawData() != null &&
				data.GetRawData().Length > 0)
			{
				_dataSet.Deserialize(data.GetRawData());
			}
		}
	}

	public ISkeletonSource GetConfig()
	{
		return _modelConfig;
	}

	public ISkeletonDataSource GetDataSet()
	{
		return _dataSet;
	}

	public int Decode(byte[] buffer, int offset, int length, byte[] targetBuffer)
	{
		// Lengths above the model config's maximum data size are rejected as corrupt. Bytes are always
		// copied to the start of targetBuffer.
		if (length > _modelConfig.GetMaxDataSize()) throw new InvalidFrameException();
		Buffer.BlockCopy(buffer, offset, targetBuffer, 0, length);
		return length;
	}
}
