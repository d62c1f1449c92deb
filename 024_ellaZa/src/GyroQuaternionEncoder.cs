/*
 * Passes gyro data through unchanged and describes it with a metadata record holding the
 * GyroQuaternion codec id and the settings' bytes. It reports itself ready and carries no
 * serialized data.
 */
using cytaRia;
using ellaZa.Codecs;
using System.Runtime.CompilerServices;

internal sealed class GyroQuaternionEncoder : IFrameProcessor
{
	private readonly StreamSettings settings;

	private readonly INamedItem namedItem;

	private readonly CodecTypeId codecType;

	public GyroQuaternionEncoder(StreamSettings settings, INamedItem namedItem = null)
	{
		this.settings = settings;
		this.namedItem = namedItem;
		codecType = CodecTypeId.GyroQuaternion;
	}

	public IFrameInfo GetSource()
	{
		return settings;
	}

	[SpecialName]
	public TrackKind GetTrackKind()
	{
		return TrackKind.Gyro;
	}

	[SpecialName]
	public MetadataRecord GetFrameMetadata()
	{
		MetadataRecord record = new MetadataRecord(namedItem);
		record.SetVersion((short)codecType);
		record.SetData(settings.ToBytes());
		return record;
	}

	[SpecialName]
	public SerializedData GetSerializedData()
	{
		return new SerializedData();
	}

	[SpecialName]
	public bool IsReady()
	{
		return true;
	}

	public int Process(byte[] input, int length, byte[] output)
	{
		// Copies the first length bytes verbatim; output must hold at least that many, or
		// BlockCopy throws.
		System.Buffer.BlockCopy(input, 0, output, 0, length);
		return length;
	}
}
