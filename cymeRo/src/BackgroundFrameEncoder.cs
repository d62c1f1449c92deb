/*
 * Keeps a tracking snapshot of two pixel buffer pairs with their floor point results and an
 * optional reference plane, and defines an exception that carries an integer code.
 * BackgroundFrameEncoder presents a depth sensor session whose device info carries the calibration
 * data. To build that info, CreateDeviceInfo briefly replaces the calibration's background buffers
 * with copies decoded through an LZ4 codec. It serializes the calibration and then puts the
 * original buffers back.
 */
using System;
using System.Linq;
using zalleLixMath;
using ellaZa.Codecs;

internal partial struct TrackingState
{
	private readonly PixelBufferPair primary;
	private readonly FloorPointResult primaryResult;
	private readonly PixelBufferPair secondary;
	private readonly FloorPointResult secondaryResult;
	private readonly Plane? referencePlane;

	public TrackingState(PixelBufferPair primary, FloorPointResult primaryResult, PixelBufferPair secondary, FloorPointResult secondaryResult, Plane? referencePlane = default)
	{
		this.primary = primary;
		this.primaryResult = primaryResult;
		this.secondary = secondary;
		this.secondaryResult = secondaryResult;
		this.referencePlane = referencePlane;
	}

	/// <summary>
	/// The starting snapshot has empty buffers on both sides, Ok results and no reference plane.
	/// </summary>
	public static readonly TrackingState Initial = new TrackingState(PixelBufferPair.Empty, FloorPointResult.Ok, PixelBufferPair.Empty, FloorPointResult.Ok);

	public PixelBufferPair GetPrimaryValue() { return this.primary; }

	public FloorPointResult GetPrimaryResult() { return this.primaryResult; }

	public PixelBufferPair GetSecondaryValue() { return this.secondary; }

	public FloorPointResult GetSecondaryResult() { return this.secondaryResult; }

	/// <summary>
	/// True only when both buffers are empty.
	/// </summary>
	public bool AreBothEmpty()
	{
		if (this.primary.IsEmpty())
			return this.secondary.IsEmpty();
		return false;
	}

	public Plane? GetReferencePlane() { return this.referencePlane; }
}

internal sealed class CodedException : Exception
{
	private readonly int errorCode;

	public CodedException(int errorCode, string message) : base(message)
	{
		this.errorCode = errorCode;
	}

	public int ErrorCode() { return this.errorCode; }
}

internal sealed class BackgroundFrameEncoder : IDeviceSession, ISensorDevice
{
	private readonly DepthCalibrationState m_calibration;
	private readonly IDeviceInfo m_device;
	private readonly byte[] m_bytes;
	private readonly CodecTypeId m_cid;
	private readonly ITransformBlock m_codec = new Lz4Codec();
	private readonly FrameBuffer2 m_frames = new FrameBuffer2();
	
	public BackgroundFrameEncoder(bool hasBackground, DepthCalibrationState calibration, IDeviceInfo device = null)
	{
		m_calibration = calibration;
		m_device = device;
		m_bytes = new byte[calibration.GetFrameCount()];
		// The codec id picked here is written into the device info as its sensor code, so the
		// background flag decides which id receivers see.
		m_cid = hasBackground ? CodecTypeId.DepthSubtractedBackgroundLz4 : CodecTypeId.DepthLz4;
	}

	public bool IsSensorReady() { return false; }

	public SensorType GetSensorType() { return SensorType.Depth; }

	public ICalibrationSource GetSource() { return this.m_calibration; }

	public FrameBuffer2 GetSessionState() { return this.m_frames; }

	public DeviceInfo4 GetDeviceInfo()
	{
		return this.CreateDeviceInfo(this.m_device);
	}

	public ByteBlock GetSensorFormat()
	{
		var result = new ByteBlock();
		result.SetData(this.m_frames.Serialize());
		return result;
	}

	public int ReadFrameData(byte[] input, int len, byte[] output)
	{
		// Decodes len bytes from the start of input into output, using the full output length as
		// capacity, and returns the count of bytes written.
		return this.m_codec.TransformBlock(input, 0, len, output, output.Length);
	}

	private DeviceInfo4 CreateDeviceInfo(IDeviceInfo device)
	{
		var background = this.m_calibration.Background;
		try
		{
			// Both buffers are decoded before the calibration is serialized, so the payload holds
			// decompressed background data.
			this.m_calibration.Background = new PixelBufferPair(DecompressKeepLive(background.primary), DecompressKeepLive(background.secondary));
			var result = new DeviceInfo4(device);
			result.SetSensorCode((short)this.m_cid);
			result.SetPayload(this.m_calibration.GetData());
			return result;
		}
		finally
		{
			// Runs even when building the info throws, so the calibration keeps its original
			// compressed background for later callers.
			this.m_calibration.Background = background;
		}
	}

	private byte[] DecompressKeepLive(byte[] rentArray)
	{
		if ((rentArray != null) && (rentArray.Length != 0))
		{
			// The output buffer holds at most twice the compressed size; for a 1000-byte input it
			// is 2000 bytes, and the result is cut to the decoded count.
			var rgb = new byte[rentArray.Length * 2];
			var rgbLength = this.ReadFrameData(rentArray, rentArray.Length, rgb);
			return rgb.Take(rgbLength).ToArray();
		}
		else
		{
			// Null and empty inputs both yield null, not an empty array.
			return null;
		}
	}
}
