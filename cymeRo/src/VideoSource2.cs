/*
 * Describes a colour sensor whose frames are either copied as they are or LZ4-compressed. The
 * compress flag given to the constructor fixes the codec id, the matching transform and what
 * IsSensorReady reports.
 */
using ellaZa.Codecs;

internal sealed class VideoSource2 : IDeviceSession, ISensorDevice
{
	private readonly DepthCalibrationData _calibration;
	private readonly IDeviceInfo _deviceInfo;
	private readonly ITransformBlock _transform;
	private readonly CodecTypeId _codec;
	private readonly FrameBuffer2 _frameBuffer = new FrameBuffer2();

	public VideoSource2(bool compress, DepthCalibrationData calibration, IDeviceInfo deviceInfo = null)
	{
		_calibration = calibration;
		_deviceInfo = deviceInfo;
		_codec = compress ? CodecTypeId.BayerSubtractedBackgroundLz4 : CodecTypeId.BayerUncompressed;
		if (!compress)
			_transform = new BlockCopyTransform();
		else
			_transform = new Lz4Codec();
	}

	public bool IsSensorReady()
	{
		// Returns true only when frames are left uncompressed.
		return _codec == CodecTypeId.BayerUncompressed;
	}

	public SensorType GetSensorType()
	{
		return SensorType.Color;
	}

	public IRotatedVideoSource GetLibrary()
	{
		return _calibration;
	}

	public FrameBuffer2 GetSessionState()
	{
		return _frameBuffer;
	}

	public DeviceInfo4 GetDeviceInfo()
	{
		var info = new DeviceInfo4(_deviceInfo);
		// The codec id is stored as a short sensor code in the device info, together with the
		// calibration payload.
		info.SetSensorCode((short)_codec);
		info.SetPayload(_calibration.GetData());
		return info;
	}

	public ByteBlock GetSensorFormat()
	{
		var format = new ByteBlock();
		format.SetData(_frameBuffer.Serialize());
		return format;
	}

	public int ReadFrameData(byte[] source, int count, byte[] destination)
	{
		// The whole destination array is offered to the transform, and its result is returned
		// unchanged.
		return _transform.TransformBlock(source, 0, count, destination, destination.Length);
	}
}
