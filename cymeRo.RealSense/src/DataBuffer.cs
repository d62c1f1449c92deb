/*
 * Keeps one channel's frame as a packed byte array of width × height × bytes per pixel, and fills
 * it from an SDK image with any row padding removed. FillFrom copies straight into that array when
 * rows carry no padding. Otherwise it reads the padded image into a reused intermediate buffer and
 * copies only each row's pixel bytes across.
 */
using System;
using cymeRo.Base.VideoSource;
namespace cymeRo.RealSense {
  internal sealed class DataBuffer {
    readonly ChannelDescriptor channelDescriptor;
    readonly byte[] data;
    byte[] intermediateBuffer;
    public DataBuffer(ChannelDescriptor channelDescriptor) {
      this.channelDescriptor = channelDescriptor;
      // Sized once from the channel descriptor, for example 640×480 Depth16 gives 614,400 bytes;
      // an unsupported format makes BytesPerPixel throw, so construction fails too.
      data = new byte[channelDescriptor.Resolution.TotalPixels*BytesPerPixel];
    }
    public VideoResolution Resolution {
      get {
        return channelDescriptor.Resolution;
      }
    }
    public VideoFormat Format {
      get {
        return channelDescriptor.Format;
      }
    }
    public int BytesPerPixel {
      get {
        // Any format other than these three throws NotSupportedException.
        switch(channelDescriptor.Format) {
          case VideoFormat.Depth16: return 2;
          case VideoFormat.Bgr8: case VideoFormat.YuyvToBgr8: return 3;
          default: throw new NotSupportedException();
        }
      }
    }
    public byte[] Data {
      get {
        return data;
      }
    }
    public void FillFrom(PXCMImage.ImageData imageData) {
      // The pitch is given in bytes and is kept in bytes, since a padded row need not hold a whole
      // number of pixels.
      var pitch = imageData.pitches[0];
      // Rows are unpadded when the pitch equals the packed row length, so the image can be copied
      // in one call.
      if(pitch==Resolution.Width*BytesPerPixel) {
        imageData.ToByteArray(0, data);
        return;
      }
      var intermediateLength = pitch*Resolution.Height;
      // Reallocated only when the padded size changes, so successive frames with the same layout
      // reuse one buffer.
      if(intermediateBuffer==null||intermediateBuffer.Length!=intermediateLength) {
        intermediateBuffer = new byte[intermediateLength];
      }
      imageData.ToByteArray(0, intermediateBuffer);
      int sourceIndex = 0, targetIndex = 0;
      var sourceLineLength = pitch;
      var targetLineLength = Resolution.Width*BytesPerPixel;
      // Example: width 640 Depth16 with pitch 1344 copies 1280 bytes per row and skips the 64
      // padding bytes by advancing the source a full pitch.
      for(int lineNumber = 0; lineNumber<Resolution.Height; ++lineNumber) {
        Array.Copy(intermediateBuffer, sourceIndex, data, targetIndex, targetLineLength);
        sourceIndex += sourceLineLength;
        targetIndex += targetLineLength;
      }
    }
  }
}
