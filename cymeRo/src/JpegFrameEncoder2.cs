/*
 * Wraps camera settings as a device session whose frame payload is either encoded by a supplied
 * converter or copied unchanged, depending on which constructor runs. The chosen routine is stored
 * once as a delegate. ReadFrameData calls that delegate, and CreateDeviceInfo also runs the
 * settings' background buffers through it before packing the settings into device info.
 */
using System;
using System.Linq;

internal sealed class JpegFrameEncoder2 : IDeviceSession, ISensorDevice
{
	private readonly CameraSettings2 _source;

	private readonly IDeviceInfo _cutoffRectangleProvider;

	private readonly FrameCopyHandler _compressionMethod;

	private readonly ellaZa.Codecs.CodecTypeId _codecId;

	private bool _isBlock;

	private readonly FrameBuffer2 _progress = new FrameBuffer2();

	/// <summary>
	/// Encoding constructor: IsSensorReady reports false and frames are routed through the
	/// converter.
	/// </summary>
	public JpegFrameEncoder2(CameraSettings2 source, cytaRia.Imaging.BitmapFormat format, IFrameEncoder imageConverter, IDeviceInfo cutoffRectangleProvider = null)
	{
		_source = source;
		_cutoffRectangleProvider = cutoffRectangleProvider;
		_codecId = ellaZa.Codecs.CodecTypeId.Jpeg;
		cytaRia.Imaging.BitmapInfo expectedBitmapInfo = new cytaRia.Imaging.BitmapInfo
		{
			Width = source.GetWidth(),
			Height = source.GetHeight(),
			Format = format
		};
		SetIsBlock(value: false);
		IFrameEncoder converter = imageConverter;
		// GetQuality must have a value here; a null value throws.
		int quality = source.GetQuality().Value;
		// The bitmap info and quality are captured once, so every frame is encoded as if
		// it had the source's size and format at construction time.
		_compressionMethod = (byte[] sourceBuffer, int bufferSize, byte[] targetBuffer) => converter.EncodeFrame(sourceBuffer, bufferSize, expectedBitmapInfo, quality, targetBuffer);
	}

	/// <summary>
	/// Pass-through constructor: IsSensorReady reports true and frames are copied byte for byte, so
	/// the target must hold at least bufferSize bytes or BlockCopy throws.
	/// </summary>
	public JpegFrameEncoder2(CameraSettings2 source, IDeviceInfo cutoffRectangleProvider = null)
	{
		_source = source;
		_cutoffRectangleProvider = cutoffRectangleProvider;
		_codecId = ellaZa.Codecs.CodecTypeId.Jpeg;
		SetIsBlock(value: true);
		_compressionMethod = delegate(byte[] sourceBuffer, int bufferSize, byte[] targetBuffer)
		{
			Buffer.BlockCopy(sourceBuffer, 0, targetBuffer, 0, bufferSize);
			return bufferSize;
		};
	}

	public bool IsSensorReady()
	{
		return _isBlock;
	}

	private void SetIsBlock(bool value)
	{
		_isBlock = value;
	}

	public SensorType GetSensorType()
	{
		return SensorType.Color;
	}

	public IOptionalCountSource GetSource()
	{
		return _source;
	}

	public FrameBuffer2 GetSessionState()
	{
		return _progress;
	}

	public DeviceInfo4 GetDeviceInfo()
	{
		return CreateDeviceInfo(_cutoffRectangleProvider);
	}

	public ByteBlock GetSensorFormat()
	{
		ByteBlock byteBlock = new ByteBlock();
		byteBlock.SetData(_progress.Serialize());
		return byteBlock;
	}

	public int ReadFrameData(byte[] data, int dataSize, byte[] recodedData)
	{
		return _compressionMethod(data, dataSize, recodedData);
	}

	/// <summary>
	/// The background buffers are swapped for their processed forms only while the payload is taken
	/// from the settings. The finally block puts the originals back even if processing or GetData
	/// throws, so the settings object is left as it was found.
	/// </summary>
	private DeviceInfo4 CreateDeviceInfo(IDeviceInfo currentCutoffRectangleProvider)
	{
		DeviceInfo4 result = default(DeviceInfo4);
		PixelBufferPair background = _source.Background;
		try
		{
			_source.Background = new PixelBufferPair(CutoffArray(_source.Background.primary), CutoffArray(_source.Background.secondary));
			DeviceInfo4 deviceInfo = new DeviceInfo4(currentCutoffRectangleProvider);
			deviceInfo.SetSensorCode((short)_codecId);
			deviceInfo.SetPayload(_source.GetData());
			result = deviceInfo;
		}
		finally
		{
			_source.Background = background;
		}
		return result;
	}

	private byte[] CutoffArray(byte[] data)
	{
		if (data != null && data.Length != 0)
		{
			// Room for twice the input is reserved, then trimmed to the returned count; with the
			// copy routine, a 100-byte buffer fills a 200-byte array that is cut back to 100
			// bytes.
			byte[] encoded = new byte[data.Length * 2];
			int count = ReadFrameData(data, data.Length, encoded);
			return encoded.Take(count).ToArray();
		}
		// Null or empty input stays null rather than becoming an empty array.
		return null;
	}

	private delegate int FrameCopyHandler(byte[] sourceBuffer, int bufferSize, byte[] targetBuffer);
}
