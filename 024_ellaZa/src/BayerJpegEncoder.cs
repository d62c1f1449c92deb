/*
 * Compresses Bayer-pattern image data and wraps it as a metadata record. Process lays the raw
 * Bayer input out as a Gray8 tile sized from the pattern's width and height, then has the injected
 * encoder compress that tile into the caller's output. GetFrameMetadata runs both halves of the
 * pattern's tile pair through Process and swaps the compressed halves into the pattern just long
 * enough to read its payload. It then restores the original pair. Every call reuses the single
 * tileBuffer.
 */
using cytaRia;
using cytaRia.Imaging;
using ellaZa.Codecs;
using System.Linq;

internal sealed class BayerJpegEncoder : IStreamedFrameSource, IFrameProcessor
{
	private readonly PatternSettings pattern;

	private readonly INamedItem namedItem;

	private readonly IBitmapEncoder encoder;

	private readonly CodecTypeId codecType;

	private readonly Statistics statistics = new Statistics();

	private readonly BitmapInfo tileInfo;

	private readonly byte[] tileBuffer;

	public BayerJpegEncoder(PatternSettings pattern, IBitmapEncoder encoder, INamedItem namedItem = null)
	{
		this.pattern = pattern;
		this.encoder = encoder;
		this.namedItem = namedItem;
		codecType = CodecTypeId.BayerJpeg;
		tileInfo = new BitmapInfo
		{
			Width = pattern.GetWidth(),
			Height = pattern.GetHeight(),
			Format = BitmapFormat.Gray8
		};
		tileBuffer = new byte[tileInfo.ImageSizeInBytes];
	}

	[System.Runtime.CompilerServices.SpecialName]
	public bool IsReady()
	{
		return false;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public TrackKind GetTrackKind()
	{
		return TrackKind.Video;
	}

	public IBayerBitsMetadata GetSource()
	{
		return pattern;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public Statistics GetStreamSource()
	{
		return statistics;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public MetadataRecord GetFrameMetadata()
	{
		ByteArrayPair originalPair = pattern.GetTilePair();
		MetadataRecord record;
		try
		{
			// Each half goes through EncodeBuffer, so a null or empty half stays null in the
			// temporary pair.
			pattern.SetCropRegion(new ByteArrayPair(EncodeBuffer(pattern.GetTilePair().First), EncodeBuffer(pattern.GetTilePair().Second)));
			record = new MetadataRecord(namedItem);
			record.SetVersion((short)codecType);
			record.SetData(pattern.Payload());
			return record;
		}
		finally
		{
			// Runs even when encoding or record building throws, so the pattern gets its
			// uncompressed pair back.
			pattern.SetCropRegion(originalPair);
		}
	}

	private byte[] EncodeBuffer(byte[] data)
	{
		if (data != null && data.Length != 0)
		{
			// The output buffer is twice the input size, and only the count the encoder reports is
			// kept; e.g. 1000 input bytes get a 2000-byte buffer, and a reported count of 600
			// yields a 600-byte array.
			byte[] array = new byte[data.Length * 2];
			int count = Process(data, data.Length, array);
			return array.Take(count).ToArray();
		}
		return null;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public SerializedData GetSerializedData()
	{
		SerializedData data = new SerializedData();
		data.SetData(statistics.Serialize());
		return data;
	}

	public int Process(byte[] input, int length, byte[] output)
	{
		ImageConverters.BayerToTile(input, pattern.GetWidth(), pattern.GetHeight(), tileBuffer);
		return encoder.Encode(tileBuffer, tileBuffer.Length, tileInfo, pattern.GetBitsPerSample(), output);
	}
}
