using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using cytaRia;
using cytaRia.Imaging;
using zalleLixMath;
using zalleLixSkeletonModels;
using zalleLixSkeletonModels.Kinect2;
using ellaZa.Codecs;

/// <summary>
/// Camera device that has no live hardware behind it: it replays skeleton data from a buffered
/// recording and hands each decoded frame to the current skeleton listener.
/// </summary>
sealed class TextCodec : ICameraDevice
{
  private readonly BufferedFrameSource source;
  private readonly SkeletonBinaryReader skeletonFrameReader;
  private readonly byte[] skeletonFrameDecompressionBuffer;
  private readonly int frameWidth;
  private readonly int frameHeight;
  private readonly string name;
  private readonly string description;
  private readonly IEnumerable<KeyValuePair<string, string>> attributes;
  private readonly string serialNumber;
  private ISkeletonListener skeletonListener;
  private EventHandler stateChanged;

  /// <summary>
  /// Initializes a new instance of the <see cref="TextCodec"/> class.
  /// </summary>
  /// <param name="frameWidth">Width of the frame.</param>
  /// <param name="frameHeight">Height of the frame.</param>
  /// <param name="name">The name.</param>
  /// <param name="description">The description.</param>
  /// <param name="attributes">The attributes.</param>
  /// <param name="serialNumber">The serial number.</param>
  /// <param name="source">The frame source.</param>
  public TextCodec(int frameWidth, int frameHeight, string name, string description, IEnumerable<KeyValuePair<string, string>> attributes, string serialNumber, BufferedFrameSource source)
  {
    this.frameWidth = frameWidth;
    this.frameHeight = frameHeight;
    this.name = name;
    this.description = description;
    this.attributes = attributes;
    this.serialNumber = serialNumber;
    this.source = source;

    // The reader and the scratch buffer are both sized from the buffer's skeleton model and frame
    // index once, so every frame read later must fit in this buffer.
    this.skeletonFrameReader = new SkeletonBinaryReader(source.GetBuffer().GetSkeletonModel());
    this.skeletonFrameDecompressionBuffer = new byte[source.GetBuffer().GetFrameIndex()];
  }

  public int GetWidth()
  {
    return this.frameWidth;
  }

  public int GetHeight()
  {
    return this.frameHeight;
  }

  public string GetName()
  {
    return this.name;
  }

  public string GetDescription()
  {
    return this.description;
  }

  public IEnumerable<KeyValuePair<string, string>> GetAttributes()
  {
    return this.attributes;
  }

  public string GetSerialNumber()
  {
    return this.serialNumber;
  }

  public ISkeletonListener GetSkeletonListener()
  {
    return this.skeletonListener;
  }

  public void SetSkeletonListener(ISkeletonListener newSkeletonListener)
  {
    // The state-changed event is raised only when the listener really changes; setting the same
    // instance again is a no-op.
    if (!object.ReferenceEquals(this.skeletonListener, newSkeletonListener))
    {
      this.skeletonListener = newSkeletonListener;
      DelegateHelper.RaiseEvent(this, this.stateChanged);
    }
  }

  FrameData ICameraDevice.GetListener()
  {
    return this.GetSkeletonListener();
  }

  void ICameraDevice.SetListener(FrameData listener)
  {
    // The cast throws InvalidCastException for a listener that is not an ISkeletonListener, while
    // null passes through and clears the listener.
    this.SetSkeletonListener((ISkeletonListener)listener);
  }

  public void AddStateChangedHandler(EventHandler handler)
  {
    // Lock-free add: the combined delegate is published only if no other thread swapped the field
    // in between, otherwise the loop retries against the newer value.
    EventHandler current = this.stateChanged;
    EventHandler previous;
    do
    {
      previous = current;
      EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
      current = Interlocked.CompareExchange(ref this.stateChanged, combined, previous);
    }
    while (current != previous);
  }

  public void RemoveStateChangedHandler(EventHandler handler)
  {
    // Same compare-and-swap retry as the add method, so concurrent removals and additions never
    // lose each other's handlers.
    EventHandler current = this.stateChanged;
    EventHandler previous;
    do
    {
      previous = current;
      EventHandler remaining = (EventHandler)Delegate.Remove(previous, handler);
      current = Interlocked.CompareExchange(ref this.stateChanged, remaining, previous);
    }
    while (current != previous);
  }

  public ISkeletonFrame GetFrameSource()
  {
    return this.source.GetBuffer();
  }

  public void SetReader(IFrameReader reader)
  {
    // Without a listener the frame is not even read, so no decompression work is done for nobody.
    if (this.skeletonListener == null) return;

    // load skeleton data
    int skeletonFrameSize, skeletonFramePadding;
    reader.Locate(this.GetWidth(), this.GetHeight(), out skeletonFrameSize, out skeletonFramePadding);
    // Only bytesRead bytes of the shared buffer are valid; the rest may hold data from an earlier,
    // longer frame.
    int bytesRead = this.source.ReadInto(reader.GetBytes(), skeletonFramePadding, skeletonFrameSize, this.skeletonFrameDecompressionBuffer);
    K2SkeletonFrame k2SkeletonFrame = this.skeletonFrameReader.ReadK2SkeletonFrame(this.skeletonFrameDecompressionBuffer, 0, bytesRead);
    this.GetSkeletonListener().ConsumeSkeleton(k2SkeletonFrame);
  }

  public override string ToString()
  {
    return string.Format(StringLookup.rd(-1322484123),
                         this.frameWidth, this.frameHeight,
                         this.GetSerialNumber());
  }
}

sealed class FrameInstance : IImageCopier
{
  private readonly ByteArrayPair cropRegion;
  private readonly BitmapFormat bitmapFormat;

  public FrameInstance(ByteArrayPair cropRegion, BitmapFormat bitmapFormat)
  {
    this.cropRegion = cropRegion;
    this.bitmapFormat = bitmapFormat;
  }

  public ByteArrayPair GetCropRegion()
  {
    return this.cropRegion;
  }

  public BitmapFormat GetBitmapFormat()
  {
    return this.bitmapFormat;
  }
}

/// <summary>
/// Packs color frames either as a plain block copy or with LZ4, and stores the codec choice as the
/// metadata version so a reader can pick the matching decoder.
/// </summary>
sealed class ColorFrameProcessor : IStreamedFrameSource, IFrameProcessor
{
  private readonly FrameDescriptor frameDescriptor;
  private readonly INamedItem namedItem;
  private readonly ICodecTransform imageEncoder;
  private readonly CodecTypeId codecTypeId;
  private readonly Statistics statistics = new Statistics();

  public ColorFrameProcessor(bool useFrameDifferencing, FrameDescriptor frameDescriptor, INamedItem namedItem = null)
  {
    this.frameDescriptor = frameDescriptor;
    this.namedItem = namedItem;
    this.codecTypeId = useFrameDifferencing ? CodecTypeId.BitmapSubtractedBackgroundLz4 : CodecTypeId.BitmapUncompressed;

    ICodecTransform encoder = !useFrameDifferencing
                                ? (ICodecTransform)new BlockCopier()
                                : (ICodecTransform)new Lz4Codec();

    this.imageEncoder = encoder;
  }

  public bool IsReady()
  {
    // Ready only in the uncompressed mode, which needs no encoder state.
    return this.codecTypeId == CodecTypeId.BitmapUncompressed;
  }

  public TrackKind GetTrackKind()
  {
    return TrackKind.Color;
  }

  public IPixelFormatMetadata GetPixelFormatMetadata()
  {
    return this.frameDescriptor;
  }

  public Statistics GetStreamSource()
  {
    return this.statistics;
  }

  public MetadataRecord GetFrameMetadata()
  {
    MetadataRecord metadata = new MetadataRecord(this.namedItem);
    metadata.SetVersion((short)this.codecTypeId);
    metadata.SetData(this.frameDescriptor.Payload());
    return metadata;
  }

  public SerializedData GetSerializedStatistics()
  {
    SerializedData data = new SerializedData();
    data.SetData(this.statistics.Serialize());
    return data;
  }

  public int Process(byte[] originalBuffer, int length, byte[] compressedBuffer)
  {
    int bytesWritten = this.imageEncoder.Encode(originalBuffer,
                                                0,
                                                length,
                                                compressedBuffer, compressedBuffer.Length);
    return bytesWritten;
  }
}

sealed class DrawerFactory
{
  public IImageDrawer CreateDrawer(TrackKind kind)
  {
    if (kind == TrackKind.Color)
    {
      return new IndexMapper();
    }

    if (kind != TrackKind.Skeleton)
    {
      return new PlaceholderProcessor();
    }

    return new SkeletonTakeTrimmer();
  }
}

/// <summary>
/// Parses an orientation packet: four doubles W, X, Y, Z (32 bytes), then a tick timestamp, then a
/// list of timed payloads.
/// </summary>
sealed class OrientationPacketReader
{
  private ChunkSource chunkSource;
  private readonly byte[] decompressionBuffer;
  private int bytesRead;
  private Quaternion orientation;
  private TimeSpan timestamp;

  public OrientationPacketReader(ChunkSource chunkSource)
  {
    this.SetChunkSource(chunkSource);
    this.decompressionBuffer = new byte[chunkSource.GetSource().GetFrameIndex()];
  }

  public ChunkSource GetChunkSource()
  {
    return this.chunkSource;
  }

  private void SetChunkSource(ChunkSource newChunkSource)
  {
    this.chunkSource = newChunkSource;
  }

  public void ReadFrame(byte[] originalBuffer, int offset, int length)
  {
    this.bytesRead = this.GetChunkSource().CopyBlock(originalBuffer, offset, length, this.decompressionBuffer);
    // The four quaternion doubles need 8 bytes each, 4 × 8 = 32; a shorter block cannot hold an
    // orientation at all.
    if (this.bytesRead < 32)
    {
      throw new CorruptDataException();
    }

    int position = 0;
    this.orientation.W = this.ReadDouble(ref position);
    this.orientation.X = this.ReadDouble(ref position);
    this.orientation.Y = this.ReadDouble(ref position);
    this.orientation.Z = this.ReadDouble(ref position);

    // Sources of kind 501 store X and Z with the opposite sign, so both are negated to give the
    // same handedness as the other sources.
    if (this.GetChunkSource().Kind == 501)
    {
      this.orientation.X *= -1d;
      this.orientation.Z *= -1d;
    }

    // Older, shorter packets carry no timestamp; they get TimeSpan.Zero instead of a read past the
    // valid data.
    this.timestamp = this.bytesRead >= TimedPacketWriter.HeaderSize
                       ? TimeSpan.FromTicks(this.ReadInt64(ref position))
                       : TimeSpan.Zero;
  }

  public Quaternion GetOrientation()
  {
    return this.orientation;
  }

  public TimeSpan GetTimestamp()
  {
    return this.timestamp;
  }

  /// <summary>
  /// Each payload is an 8-byte tick timestamp, a 4-byte length and that many bytes, so 12 bytes are
  /// the least a header needs.
  /// </summary>
  public IEnumerable<TimedPayload> GetPayloads()
  {
    int position = TimedPacketWriter.HeaderSize;
    while (position + 12 <= this.bytesRead)
    {
      TimeSpan payloadTimestamp = TimeSpan.FromTicks(BitConverter.ToInt64(this.decompressionBuffer, position));
      position += 8;
      int payloadLength = BitConverter.ToInt32(this.decompressionBuffer, position);
      position += 4;

      // A negative or overlong length ends the list quietly rather than throwing, so a truncated
      // tail just yields fewer payloads.
      if (payloadLength < 0 || position + payloadLength > this.bytesRead)
      {
        yield break;
      }

      byte[] payload = new byte[payloadLength];
      Buffer.BlockCopy(this.decompressionBuffer, position, payload, 0, payloadLength);
      position += payloadLength;

      yield return new TimedPayload { Timestamp = payloadTimestamp, Payload = payload };
    }
  }

  private double ReadDouble(ref int position)
  {
    double value = BitConverter.ToDouble(this.decompressionBuffer, position);
    position += 8;
    return value;
  }

  private long ReadInt64(ref int position)
  {
    long value = BitConverter.ToInt64(this.decompressionBuffer, position);
    position += 8;
    return value;
  }
}

/// <summary>
/// Depth counterpart of the color processor; it always uses LZ4 and only the codec id differs with
/// frame differencing.
/// </summary>
sealed class DepthFrameProcessor : IStreamedFrameSource, IFrameProcessor
{
  private readonly DepthCalibration2 calibration;
  private readonly INamedItem namedItem;
  private readonly byte[] strideBuffer;
  private readonly CodecTypeId codecTypeId;
  private readonly ICodecTransform depthEncoder = new Lz4Codec();
  private readonly Statistics statistics = new Statistics();

  public DepthFrameProcessor(bool useFrameDifferencing, DepthCalibration2 calibration, INamedItem namedItem = null)
  {
    this.calibration = calibration;
    this.namedItem = namedItem;
    // One row's worth of scratch space, sized by the calibration stride.
    this.strideBuffer = new byte[calibration.GetStride()];
    this.codecTypeId = useFrameDifferencing ? CodecTypeId.DepthSubtractedBackgroundLz4 : CodecTypeId.DepthLz4;
  }

  public bool IsReady()
  {
    return false;
  }

  public TrackKind GetTrackKind()
  {
    return TrackKind.Depth;
  }

  public IDepthCalibration GetCalibration()
  {
    return this.calibration;
  }

  public Statistics GetStreamSource()
  {
    return this.statistics;
  }

  public MetadataRecord GetFrameMetadata()
  {
    return this.CreateMetadata(this.namedItem);
  }

  public SerializedData GetSerializedStatistics()
  {
    SerializedData data = new SerializedData();
    data.SetData(this.statistics.Serialize());
    return data;
  }

  public int Process(byte[] originalBuffer, int length, byte[] compressedBuffer)
  {
    int bytesWritten = this.depthEncoder.Encode(originalBuffer,
                                                0,
                                                length,
                                                compressedBuffer, compressedBuffer.Length);
    return bytesWritten;
  }

  /// <summary>
  /// Compressed crop data are swapped into the shared calibration only while its payload is built;
  /// finally puts the original arrays back even if serialising throws.
  /// </summary>
  private MetadataRecord CreateMetadata(INamedItem item)
  {
    ByteArrayPair originalCropRegion = this.calibration.GetCropRegion();
    try
    {
      this.calibration.SetCropRegion(new ByteArrayPair(this.Compress(this.calibration.GetCropRegion().First), this.Compress(this.calibration.GetCropRegion().Second)));
      MetadataRecord metadata = new MetadataRecord(item);
      metadata.SetVersion((short)this.codecTypeId);
      metadata.SetData(this.calibration.Payload());
      return metadata;
    }
    finally
    {
      this.calibration.SetCropRegion(originalCropRegion);
    }
  }

  private byte[] Compress(byte[] data)
  {
    if (data != null && data.Length != 0)
    {
      // Twice the input length is kept as headroom for incompressible data; e.g. 100 bytes get a
      // 200-byte target.
      byte[] compressed = new byte[data.Length * 2];
      int bytesWritten = this.Process(data, data.Length, compressed);
      return compressed.Take(bytesWritten).ToArray();
    }

    // Null and empty inputs both give null, so an empty crop region is stored as absent.
    return null;
  }
}
