/// <summary>
/// Wraps an UncompressedSoundCodec built from the given VolumeDimensions and forwards queries and
/// frame reads to it, with GetSourceCount returning the source's maximum height.
/// </summary>
internal sealed class StreamDecoderAdapter
{
	private readonly UncompressedSoundCodec _codec;

	private readonly VolumeDimensions _source;

	public StreamDecoderAdapter(VolumeDimensions source)
	{
		_source = source;
		_codec = new UncompressedSoundCodec(source, null);
	}

	public VolumeDimensions GetSource()
	{
		return _source;
	}

	public int GetSourceCount()
	{
		return this.GetSource().GetMaxHeight();
	}

	public DeviceInfo4 GetResult()
	{
		return this._codec.GetDeviceInfo();
	}

	public ByteBlock GetCurrentItem()
	{
		return this._codec.GetSensorFormat();
	}

	public int ReadBlock(byte[] source, int offset, byte[] destination)
	{
		return this._codec.ReadFrameData(source, offset, destination);
	}
}
