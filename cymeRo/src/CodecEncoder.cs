/*
 * Wraps a raw video source as a device session whose codec is fixed in the constructor. Passing
 * compress selects an LZ4 transform with the YuvSubtractedBackgroundLz4 id; otherwise it uses a
 * block copy with the YuvUncompressed id. ReadFrameData pushes each block through that transform.
 * GetDeviceInfo copies the supplied device info and adds the codec id and the source's data.
 */
using ellaZa.Codecs;

internal sealed class CodecEncoder : IDeviceSession, ISensorDevice
{
	private readonly RawVideoFormat source;

	private readonly IDeviceInfo deviceInfo;

	private readonly ITransformBlock transform;

	private readonly FrameBuffer2 frameBuffer = new FrameBuffer2();

	private readonly CodecTypeId codecType;

	public bool IsSensorReady()
	{
		// Only the uncompressed codec reports ready, so an encoder built with compress set returns
		// false.
		return this.codecType == CodecTypeId.YuvUncompressed;
	}

	public SensorType GetSensorType()
	{
		return SensorType.Color;
	}

	public IYuvSource GetSource()
	{
		return this.source;
	}

	public FrameBuffer2 GetSessionState()
	{
		return this.frameBuffer;
	}

	public DeviceInfo4 GetDeviceInfo()
	{
		DeviceInfo4 info = new DeviceInfo4(this.deviceInfo);
		// The codec enum is narrowed to short for the sensor code field.
		info.SetSensorCode((short)this.codecType);
		info.SetPayload(this.source.GetData());
		return info;
	}

	public ByteBlock GetSensorFormat()
	{
		ByteBlock block = new ByteBlock();
		block.SetData(this.frameBuffer.Serialize());
		return block;
	}

	public CodecEncoder(bool compress, RawVideoFormat source, IDeviceInfo deviceInfo = null)
	{
		this.source = source;
		this.deviceInfo = deviceInfo;
		this.codecType = (compress ? CodecTypeId.YuvSubtractedBackgroundLz4 : CodecTypeId.YuvUncompressed);
		ITransformBlock transform;
		if (!compress)
		{
			transform = new BlockCopyTransform();
		}
		else
		{
			transform = new Lz4Codec();
		}
		this.transform = transform;
	}

	public int ReadFrameData(byte[] input, int length, byte[] output)
	{
		// Input is always read from offset 0, and the whole output array is offered as capacity;
		// the transform's return value is passed back unchanged.
		return this.transform.TransformBlock(input, 0, length, output, output.Length);
	}
}
