using cytaRia.Imaging;

/// <summary>
/// The colour track of a converted recording: encodes each BGR24 frame to JPEG at the settings'
/// size and quality, and gives the track's header and index entries.
/// </summary>
internal sealed class ProcessingSession
{
	private readonly CameraSettings2 _device;

	private readonly JpegFrameEncoder2 _encoder;

	/// <summary>
	/// With useQueue, the JPEG encoder does its bitmap work on its own dispatcher thread, so the
	/// session may be used from several threads; without it, only from one.
	/// </summary>
	public ProcessingSession(CameraSettings2 device, bool useQueue)
	{
		_device = device;
		_encoder = new JpegFrameEncoder2(device, BitmapFormat.Bgr24, new JpegFrameEncoder(useQueue));
	}

	public CameraSettings2 GetDevice()
	{
		return _device;
	}

	/// <summary>
	/// The size of a buffer that holds one encoded frame: the size of the raw frame.
	/// </summary>
	public int GetDeviceId()
	{
		return _device.GetFrameCount();
	}

	public DeviceInfo4 GetFrameBuffer()
	{
		return _encoder.GetDeviceInfo();
	}

	public ByteBlock GetProcessingResult()
	{
		return _encoder.GetSensorFormat();
	}

	public FrameBuffer2 GetSensorParams()
	{
		return _encoder.GetSessionState();
	}

	public int Process(byte[] source, byte[] destination)
	{
		return _encoder.ReadFrameData(source, source.Length, destination);
	}
}
