/*
 * Wraps one of two byte transforms behind Process. The first constructor encodes frames with a
 * bitmap encoder, using the settings' width and height and an index taken as quality, and starts
 * not ready. The second constructor copies bytes unchanged and starts ready. Metadata records
 * carry the codec type as their version and the settings payload, and the crop region is passed
 * through the same transform while the payload is taken.
 */
using cytaRia.Imaging;
using ellaZa.Codecs;
using System;
using System.Linq;

internal sealed class JpegEncoder : IStreamedFrameSource, IFrameProcessor
{
	private readonly CameraSettings _settings;
	private readonly INamedItem _name;
	private readonly CopyCallback _copier;
	readonly CodecTypeId _codecType;
	private bool _isReady;
	private readonly Statistics _statistics = new Statistics();

	public JpegEncoder(CameraSettings settings, BitmapFormat imageFormat, IBitmapEncoder encoder, INamedItem name = null)
	{
		_settings = settings;
		_name = name;
		_codecType = CodecTypeId.Jpeg;

		var bi = new BitmapInfo
		{
			Width = settings.GetWidth(),
			Height = settings.GetHeight(),
			Format = imageFormat
		};

		SetReady(false);

		var quality = settings.GetOptionalIndex().Value;

		// Width, height, format and quality are fixed when the delegate is built, so later changes
		// to the settings do not reach the encoder.
		_copier = new CopyCallback((src, length, target) => encoder.Encode(src, length, bi, quality, target));
	}

	public JpegEncoder(CameraSettings settings, INamedItem name = null)
	{
		_settings = settings;
		_name = name;
		_codecType = CodecTypeId.Jpeg;
		SetReady(true);

		_copier = new CopyCallback((src, length, target) =>
		{
			Buffer.BlockCopy(src, 0, target, 0, length);
			return length;
		});
	}

	public bool IsReady()
	{
		return _isReady;
	}

	private void SetReady(bool value)
	{
		_isReady = value;
	}

	public TrackKind GetTrackKind()
	{
		return TrackKind.Video;
	}

	public IOptionalIndexMetadata GetSource()
	{
		return _settings;
	}

	public Statistics GetStreamSource()
	{
		return _statistics;
	}

	public MetadataRecord GetFrameMetadata()
	{
		return CreateMetadata(_name);
	}

	public SerializedData GetStatisticsData()
	{
		var data = new SerializedData();
		data.SetData(_statistics.Serialize());
		return data;
	}

	public int Process(byte[] buffer, int length, byte[] target)
	{
		var copier = _copier;

		return copier(buffer, length, target);
	}

	private MetadataRecord CreateMetadata(INamedItem name)
	{
		MetadataRecord result = default(MetadataRecord);
		var currentCropRegion = _settings.GetCropRegion();
		try
		{
			_settings.SetCropRegion(new ByteArrayPair(EncodeBytes(_settings.GetCropRegion().First), EncodeBytes(_settings.GetCropRegion().Second)));
			var record = new MetadataRecord(name);
			record.SetVersion((short)_codecType);
			record.SetData(_settings.Payload());
			result = record;
		}
		finally
		{
			// Restoring in finally puts the original crop arrays back on the shared settings even
			// if building the record throws.
			_settings.SetCropRegion(currentCropRegion);
		}
		return result;
	}

	private byte[] EncodeBytes(byte[] buffer)
	{
		if (buffer != null &&
			buffer.Length > 0)
		{
			// The target is twice the input size, and the result is cut to the count Process
			// returns; for a 100-byte array that yields 80 bytes, an 80-byte copy comes back. Null
			// or empty arrays give null.
			var tempBuffer = new byte[buffer.Length * 2];
			var totalLength = Process(buffer, buffer.Length, tempBuffer);

			return tempBuffer.Take(totalLength).ToArray();
		}

		return null;
	}

	private delegate int CopyCallback(byte[] source, int length, byte[] target);
}
