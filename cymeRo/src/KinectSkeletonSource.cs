/*
 * Presents a skeleton data stream as a device: it stores the width, height, model, serial number,
 * properties and a name. SetDataReader decodes raw data from a timed reader into a reused buffer,
 * parses it as a skeleton frame and pushes it to the current sink. Replacing the sink raises a
 * change event, and handlers for that event are added and removed with lock-free compare-exchange
 * loops.
 */
using System;
using System.Collections.Generic;
using cytaRia;
using zalleLixSkeletonModels;
using zalleLixSkeletonModels.Kinect2;

internal sealed class KinectSkeletonSource : IDeviceInfo2
{
	private readonly ImageCodec m_reader;
	private readonly SkeletonBinaryReader m_skeletonBinaryReader;
	private readonly byte[] m_array;
	private readonly int m_width;
	private readonly int m_height;
	private readonly string m_model;
	private readonly string m_serialNumber;
	private readonly IEnumerable<KeyValuePair<string, string>> m_deviceProperties;
	private readonly string m_name;
	private ISkeletonFrameSink m_skeleton;
	private EventHandler SkeletonChanged;

	public KinectSkeletonSource(int w, int h, string model, string serialNumber, IEnumerable<KeyValuePair<string, string>> deviceProperties, string name, ImageCodec reader)
	{
		m_width = w;
		m_height = h;
		m_model = model;
		m_serialNumber = serialNumber;
		m_deviceProperties = deviceProperties;
		m_name = name;
		m_reader = reader;
		m_skeletonBinaryReader = new SkeletonBinaryReader(reader.GetConfig().GetSkeletonModel());
		// The decode buffer is sized once from the config's maximum data size and reused for every
		// frame.
		m_array = new byte[reader.GetConfig().GetMaxDataSize()];
	}

	/// <summary>
	/// Width and height are exposed through the vendor and product id members, and the name through
	/// the firmware version. SetDataReader and ToString rely on this mapping.
	/// </summary>
	public int GetVendorId() => m_width;

	public int GetProductId() => m_height;

	public string DeviceModel => m_model;

	public string GetSerialNumber() => m_serialNumber;

	public IEnumerable<KeyValuePair<string, string>> DeviceProperties => m_deviceProperties;

	public string GetFirmwareVersion() => m_name;

	public ISkeletonFrameSink GetCurrentFrame() => m_skeleton;

	public void SetCurrentFrame(ISkeletonFrameSink skeleton)
	{
		// Only a different sink instance counts as a change; setting the same sink again raises no
		// event, but setting null does.
		if (!ReferenceEquals(skeleton, this.m_skeleton))
		{
			this.m_skeleton = skeleton;
			DelegateHelper.RaiseEvent(this, SkeletonChanged);
		}
	}

	IFrameSink IDeviceInfo2.GetFrameSink() => GetCurrentFrame();

	/// <summary>
	/// A sink that is not an ISkeletonFrameSink makes the cast throw InvalidCastException.
	/// </summary>
	void IDeviceInfo2.SetFrameSink(IFrameSink skeleton) => SetCurrentFrame((ISkeletonFrameSink)skeleton);

	public void AddConnectionHandler(EventHandler value)
	{
		EventHandler handler = this.SkeletonChanged;
		EventHandler handler2;
		// If another thread changes the delegate between the read and the exchange, the loop
		// retries with the new value, so no concurrent add or remove is lost.
		do
		{
			handler2 = handler;
			EventHandler value2 = (EventHandler)Delegate.Combine(handler2, value);
			handler = System.Threading.Interlocked.CompareExchange(ref this.SkeletonChanged, value2, handler2);
		} while (handler != handler2);
	}

	public void RemoveConnectionHandler(EventHandler value)
	{
		EventHandler handler = this.SkeletonChanged;
		EventHandler handler2;
		do
		{
			handler2 = handler;
			EventHandler value2 = (EventHandler)Delegate.Remove(handler2, value);
			handler = System.Threading.Interlocked.CompareExchange(ref this.SkeletonChanged, value2, handler2);
		} while (handler != handler2);
	}

	public ISkeletonSource GetConfig()
	{
		return this.m_reader.GetConfig();
	}

	public void SetDataReader(ITimedDataReader aligner)
	{
		// With no sink attached, the raw data is neither decoded nor parsed.
		if (this.m_skeleton == null)
			return;
		aligner.GetRange(this.GetVendorId(), this.GetProductId(), out int w, out int h);
		// Height is passed before width to the decoder, and the returned count limits how much of
		// the buffer is parsed.
		int count = this.m_reader.Decode(aligner.GetRawData(), h, w, this.m_array);
		var result = this.m_skeletonBinaryReader.ReadK2SkeletonFrame(this.m_array, 0, count);
		this.GetCurrentFrame().PushSkeletonFrame(result);
	}

	public override string ToString()
	{
		return string.Format(EncryptedResourceLoader.GetString(382290394), m_width, this.m_height, this.GetFirmwareVersion());
	}
}
