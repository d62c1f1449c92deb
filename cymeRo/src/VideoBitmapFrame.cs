/*
 * Builds a decodable video stream from a camera's raw settings, a frame converter and serialized
 * per-frame statistics. The constructor restores the settings and statistics, reads the codec type
 * from the sensor code, then immediately decodes both background buffers into raw bitmaps at the
 * camera's width and height. Decode is the conversion step used both by that decoding and by
 * callers; it reports any failure as a result of 0.
 */
using System;

using cytaRia.Imaging;

using ellaZa.Codecs;

sealed class VideoBitmapFrame : IFrameStream, ICodec
{
 readonly CameraSettings2 codedMode;

 readonly FrameBuffer2 columnIndexCodec;

 readonly IFrameConverter outputMode;

 public readonly CodecTypeId CodecType;
 public VideoBitmapFrame(ISensorCodeProvider colorAndDepthData, IRawDataProvider decoder, IFrameConverter optimizationSetting)
 {
  codedMode = new CameraSettings2();
  codedMode.SetData(colorAndDepthData.GetRawData());

  outputMode = optimizationSetting;

  columnIndexCodec = new FrameBuffer2();

  // Statistics stay at their default when the decoder data is null or empty.
  if(decoder.GetRawData() != null)
  {
   if(decoder.GetRawData().Length != 0)
    columnIndexCodec.Deserialize(decoder.GetRawData());
  }

  CodecType = (CodecTypeId)colorAndDepthData.GetSensorCode();

  Optimize();
 }

 public IOptionalCountSource GetFrameImage() => codedMode;

 IVideoSource2 IFrameStream.GetSource() => GetFrameImage();

 public IFrameStatistics GetStatistics() => columnIndexCodec;

 /// <summary>
 /// Replaces both background buffers with decoded images. A missing or empty buffer becomes null.
 /// </summary>
 void Optimize()
 {
  var data = codedMode;


  data.Background = new PixelBufferPair(OptimizeImageData(codedMode.Background.primary),
   OptimizeImageData(codedMode.Background.secondary
  )
  );
 }

 byte[] OptimizeImageData(byte[] colorData)
 {
  if(colorData != null && colorData.Length != 0)
  {
   var format = new BitmapInfo
   {
    Width = codedMode.GetWidth(),
    Height = codedMode.GetHeight(),
    Format = GetFormat()
   };

   // The decoded image must fill this buffer exactly. A short result, including the 0 that Decode
   // returns on failure, throws.
   var result = new byte[format.ImageSizeInBytes];

   if(Decode(colorData, 0, colorData.Length, result) != result.Length)
    throw new InvalidFrameException();

   return result;
  }
  return null;
 }

 /// <summary>
 /// Returns 0, never throws, when conversion fails or the converted size differs from the camera's
 /// dimensions.
 /// </summary>
 public int Decode(byte[] src, int offset, int srcLen, byte[] dst)
 {
  try
  {
   var info = new BitmapInfo();

   var result = outputMode.Convert(src, offset, srcLen, dst, out info);

   if(info.Width != codedMode.GetWidth() ||
    info.Height != codedMode.GetHeight())
    return 0;

   return result;
  }
  catch(Exception)
  {
   return 0;
  }
 }

 public BitmapFormat GetFormat() => outputMode.GetBitmapFormat();

 public bool IsEnabled() => false;

 public PixelBufferPair Background => codedMode.Background;

 public int GetFrameWidth() => codedMode.GetWidth();

 public int GetFrameHeight() => codedMode.GetHeight();

 /// <summary>
 /// Size in bytes of one frame. For example, 3 bytes per pixel at 640×480 gives 921600.
 /// </summary>
 public int GetFrameCount() => GetFormat().BytesPerPixel() * GetFrameWidth() * GetFrameHeight();
}
