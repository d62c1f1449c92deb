using System;
using System.Collections.Generic;
using System.IO;
using cytaRia;
using zalleLixMath;

/// <summary>
/// A recorded gyro device played back as a track. Each frame's gyro block starts with the orientation the recorder's
/// FrameWriter put in its header (W, X, Y, Z as doubles), which is handed to the attached orientation sink.
/// </summary>
internal sealed class DeviceInfo3 : IDeviceInfo2
{
	private readonly CodecSource m_reader;
	private readonly byte[] m_array;
	private readonly int m_column;
	private readonly int m_row;
	private readonly string m_model;
	private readonly string m_serialNumber;
	private readonly IEnumerable<KeyValuePair<string, string>> m_deviceProperties;
	private readonly string m_name;
	private IOrientationSink m_sink;
	private EventHandler SinkChanged;

	public DeviceInfo3(int column, int row, string model, string serialNumber, IEnumerable<KeyValuePair<string, string>> deviceProperties, string name, CodecSource reader)
	{
		m_column = column;
		m_row = row;
		m_model = model;
		m_serialNumber = serialNumber;
		m_deviceProperties = deviceProperties;
		m_name = name;
		m_reader = reader;
		m_array = new byte[reader.GetSource().GetBufferSize()];
	}

	/// <summary>
	/// As for the skeleton track, the track's position in the frame goes out through the vendor and product id
	/// members and the name through the firmware version.
	/// </summary>
	public int GetVendorId() => m_column;

	public int GetProductId() => m_row;

	public string DeviceModel => m_model;

	public string GetSerialNumber() => m_serialNumber;

	public IEnumerable<KeyValuePair<string, string>> DeviceProperties => m_deviceProperties;

	public string GetFirmwareVersion() => m_name;

	public IOrientationSink GetCurrentFrame() => m_sink;

	public void SetCurrentFrame(IOrientationSink sink)
	{
		if (!ReferenceEquals(sink, m_sink))
		{
			m_sink = sink;
			DelegateHelper.RaiseEvent(this, SinkChanged);
		}
	}

	IFrameSink IDeviceInfo2.GetFrameSink() => GetCurrentFrame();

	void IDeviceInfo2.SetFrameSink(IFrameSink sink) => SetCurrentFrame((IOrientationSink)sink);

	public void AddConnectionHandler(EventHandler handler)
	{
		SinkChanged += handler;
	}

	public void RemoveConnectionHandler(EventHandler handler)
	{
		SinkChanged -= handler;
	}

	public void SetDataReader(ITimedDataReader reader)
	{
		if (m_sink == null)
			return;
		reader.GetRange(GetVendorId(), GetProductId(), out int length, out int offset);
		int count = m_reader.Decode(reader.GetRawData(), offset, length, m_array);
		// A block too short for the header carries no orientation.
		if (count < FrameWriter.HeaderLength)
			return;
		using (var stream = new MemoryStream(m_array, 0, count))
		using (var binaryReader = new BinaryReader(stream))
		{
			m_sink.ApplyOrientation(new Quaternion(binaryReader.ReadDouble(), binaryReader.ReadDouble(), binaryReader.ReadDouble(), binaryReader.ReadDouble()));
		}
	}
}
