using System;

internal sealed class ImageCodec : ICodec
{
	private readonly SkeletonModelConfig _modelConfig;
	private readonly SkeletonDataSet _dataSet;
	public readonly short Version;

	public ImageCodec(IKeyedItem item, IByteSource data)
	{
		_modelConfig = new SkeletonModelConfig();
		_modelConfig.FromBytes(item.GetBytes());
		Version = item.GetVersion();

		_dataSet = new SkeletonDataSet();
		// With null or empty data the data set stays as freshly constructed and is never
		// deserialized.
		if (data != null)
		{
			if (data.GetBytes() != null &&
				data.GetBytes().Length > 0)
			{
				_dataSet.Deserialize(data.GetBytes());
			}
		}
	}

	public ISkeletonFrame GetBuffer()
	{
		return _modelConfig;
	}

	public ISkeletonCatalog GetSink()
	{
		return _dataSet;
	}

	public int ReadInto(byte[] buffer, int offset, int length, byte[] targetBuffer)
	{
		// Lengths above the model config's frame index are rejected as corrupt. Bytes are always
		// copied to the start of targetBuffer.
		if (length > _modelConfig.GetFrameIndex()) throw new CorruptDataException();
		Buffer.BlockCopy(buffer, offset, targetBuffer, 0, length);
		return length;
	}
}
