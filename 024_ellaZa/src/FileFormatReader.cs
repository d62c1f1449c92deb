using System.IO;
using System.Windows.Media.Imaging;

using cytaRia.Imaging;

using ellaZa.Codecs;

/// <summary>
/// Encodes raw frames with LZ4 when useCodecV2 is set, otherwise with a plain block copy.
/// </summary>
internal sealed class CodecFrameEncoder : IStreamedFrameSource, IFrameProcessor
{
  private readonly VideoFrameFormat _frameFormat;
  private readonly INamedItem _namedItem;
  private readonly ICodecTransform _codec;
  private readonly CodecTypeId _codecTypeId;
  private readonly Statistics _statistics = new Statistics();
  public CodecFrameEncoder(
    bool useCodecV2,
    VideoFrameFormat frameFormat,
    INamedItem namedItem = null)
  {
    _frameFormat = frameFormat;
    _namedItem = namedItem;

    // The codec id stored in the metadata version and the codec chosen below depend on the same
    // flag, so they always agree.
    _codecTypeId = useCodecV2
      ? CodecTypeId.YuvSubtractedBackgroundLz4
      : CodecTypeId.YuvUncompressed;

    _codec = useCodecV2
      ? (ICodecTransform)new Lz4Codec()
      : (ICodecTransform)new BlockCopier();
  }
  public bool IsReady() => _codecTypeId == CodecTypeId.YuvUncompressed;
  public TrackKind GetTrackKind() => TrackKind.Video;
  public IChromaMetadata GetSource() => _frameFormat;
  public Statistics GetStreamSource() => _statistics;
  public MetadataRecord GetFrameMetadata()
  {
    var data = new MetadataRecord(_namedItem);
    // The codec id is written as the record version, which is how a reader learns which codec
    // encoded the frames.
    data.SetVersion((short)_codecTypeId);
    data.SetData(_frameFormat.Payload());
    return data;
  }
  public SerializedData GetStatisticsData()
  {
    var data = new SerializedData();
    data.SetData(_statistics.Serialize());
    return data;
  }
  public int Process(
    byte[] buffer,
    int count,
    byte[] outputBuffer)
  {
    // The whole output buffer length is offered to the codec as capacity.
    return _codec.Encode(buffer, 0, count, outputBuffer, outputBuffer.Length);
  }

}
