using ellaZa.Codecs;

internal sealed class VideoCodec : IFrameStream, ICodec
{
	private readonly DepthFrameInfo frameInfo;

	private readonly FrameBuffer2 statistics;

	private readonly ITransformBlock transform;

	public readonly CodecTypeId CodecType;

	public PixelBufferPair Background
	{
		get
		{
			return frameInfo.Background;
		}
	}

	public VideoCodec(ISensorCodeProvider sensor, IRawDataProvider statisticsData)
	{
		frameInfo = new DepthFrameInfo();
		frameInfo.SetData(sensor.GetRawData());
		statistics = new FrameBuffer2();
		if (statisticsData.GetRawData() != null && statisticsData.GetRawData().Length != 0)
		{
			statistics.Deserialize(statisticsData.GetRawData());
		}
		CodecType = (CodecTypeId)sensor.GetSensorCode();
		switch (CodecType)
		{
		case CodecTypeId.BitmapSubtractedBackgroundLz4:
			transform = new Lz4Codec();
			break;
		case CodecTypeId.BitmapSubtractedBackgroundLzf:
			transform = new LzfCodec();
			break;
		default:
			transform = new BlockCopyTransform();
			break;
		}
		transform = new PaddedTransform(transform, frameInfo.GetFrameCount());
	}

	IVideoSource2 IFrameStream.GetSource()
	{
		return GetSource();
	}

	public IBitmapFormatProvider GetSource()
	{
		return frameInfo;
	}

	public int Decode(byte[] source, int offset, int count, byte[] destination)
	{
		return transform.TransformFinalBlock(source, offset, count, destination, destination.Length);
	}

	public IFrameStatistics GetStatistics()
	{
		return statistics;
	}

	public int GetFrameWidth()
	{
		return frameInfo.GetWidth();
	}

	public int GetFrameHeight()
	{
		return frameInfo.GetHeight();
	}

	public int GetFrameCount()
	{
		return frameInfo.GetFrameCount();
	}

	public cytaRia.Imaging.BitmapFormat GetFormat()
	{
		return frameInfo.GetBitmapFormat();
	}

	public bool IsEnabled()
	{
		if (CodecType != CodecTypeId.BitmapSubtractedBackgroundLzf)
		{
			return CodecType == CodecTypeId.BitmapSubtractedBackgroundLz4;
		}
		return true;
	}
}
