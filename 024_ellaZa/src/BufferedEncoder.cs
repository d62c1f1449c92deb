/// <summary>
/// Wraps another stream source. Process first runs the converter's Transform from the input into a
/// scratch buffer sized to the converter's first tile array, then passes that buffer, with the
/// original length, to the wrapped source's Process. Every other member forwards to the wrapped
/// source, except IsReady, which returns false.
/// </summary>
internal sealed class BufferedEncoder : IStreamedFrameSource, IFrameProcessor
{
	private readonly IStreamedFrameSource source;

	private readonly IImageDataHolder converter;

	private readonly byte[] buffer;

	public BufferedEncoder(IStreamedFrameSource source, IImageDataHolder converter)
	{
		this.source = source;
		this.converter = converter;
		buffer = new byte[converter.GetTilePair().First.Length];
	}

	[System.Runtime.CompilerServices.SpecialName]
	public bool IsReady()
	{
		return false;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public TrackKind GetTrackKind()
	{
		return source.GetTrackKind();
	}

	[System.Runtime.CompilerServices.SpecialName]
	public Statistics GetStreamSource()
	{
		return source.GetStreamSource();
	}

	[System.Runtime.CompilerServices.SpecialName]
	public MetadataRecord GetFrameMetadata()
	{
		return source.GetFrameMetadata();
	}

	[System.Runtime.CompilerServices.SpecialName]
	public SerializedData GetSerializedData()
	{
		return source.GetSerializedData();
	}

	public int Process(byte[] input, int length, byte[] output)
	{
		converter.Transform(input, length, buffer);
		return source.Process(buffer, length, output);
	}
}
