/// <summary>
/// Presents a depth frame description as a color sensor session whose frame data passes through a
/// transform picked at construction: LZ4 when background subtraction is on, a plain block copy
/// otherwise. The codec type id chosen with it becomes the sensor code in GetDeviceInfo and decides
/// IsSensorReady, while the frame buffer is serialized for the sensor format.
/// </summary>
internal sealed class VideoEncoder : IDeviceSession, ISensorDevice
{
  private readonly DepthFrameInfo frameInfo;
  private readonly IDeviceInfo deviceInfo;
  private readonly ITransformBlock transform;
  private readonly ellaZa.Codecs.CodecTypeId codecType;
  private readonly FrameBuffer2 frameBuffer = new FrameBuffer2();

  public VideoEncoder( bool subtractBackground, DepthFrameInfo frameConverter, IDeviceInfo providerHost = null )
  {
    this.frameInfo = frameConverter;
    this.deviceInfo = providerHost;
    // The codec type and the transform come from the same flag and must stay paired, because
    // GetDeviceInfo reports the code while ReadFrameData applies the transform.
    this.codecType = subtractBackground ? ellaZa.Codecs.CodecTypeId.BitmapSubtractedBackgroundLz4 : ellaZa.Codecs.CodecTypeId.BitmapUncompressed;
    ITransformBlock block;
    if ( !subtractBackground )
    {
      block = new BlockCopyTransform();
    }
    else
    {
      block = new Lz4Codec();
    }
    this.transform = block;
  }

  public bool IsSensorReady()
  {
    // This is true only for the uncompressed codec, so it returns false whenever background
    // subtraction is on.
    return this.codecType == ellaZa.Codecs.CodecTypeId.BitmapUncompressed;
  }

  public SensorType GetSensorType()
  {
    return SensorType.Color;
  }

  public IBitmapFormatProvider Source()
  {
    return this.frameInfo;
  }

  public FrameBuffer2 GetSessionState()
  {
    return this.frameBuffer;
  }

  public DeviceInfo4 GetDeviceInfo()
  {
    DeviceInfo4 info = new DeviceInfo4( this.deviceInfo );
    info.SetSensorCode( (short) this.codecType );
    info.SetPayload( this.frameInfo.GetData() );
    return info;
  }

  public ByteBlock GetSensorFormat()
  {
    ByteBlock block = new ByteBlock();
    block.SetData( this.frameBuffer.Serialize() );
    return block;
  }

  public int ReadFrameData( byte[] source, int sourceLength, byte[] compressedFrame )
  {
    // The transform reads sourceLength bytes from offset 0 and is given the whole output array
    // length as capacity; its return value is passed through unchanged.
    return this.transform.TransformBlock( source, 0, sourceLength, compressedFrame, compressedFrame.Length );
  }
}
