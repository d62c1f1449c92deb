/// <summary>
/// Thin wrapper that builds its codec from the given dimensions and forwards every query and read
/// to it.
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

	/// <summary>
	/// The count reported is the maximum height of the source dimensions.
	/// </summary>
	public int GetSourceCount()
	{
		int tRet = this.GetSource().GetMaxHeight();
		return tRet;
	}

	public DeviceInfo4 GetResult()
	{
		DeviceInfo4 tRet = this._codec.GetDeviceInfo();
		return tRet;
	}

	public ByteBlock GetCurrentItem()
	{
		ByteBlock tRet = this._codec.GetSensorFormat();
		return tRet;
	}

	public int ReadBlock(byte[] source, int offset, byte[] destination)
	{
		int tRet = this._codec.ReadFrameData(source, offset, destination);
		return tRet;
	}
}
