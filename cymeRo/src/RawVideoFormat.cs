/*
 * Describes raw YUV video frames, adding the YUV layout to the dimensions and field of view kept
 * by the base class. The layout sets the per-frame byte size, takes part in serialization,
 * equality and hashing, and is carried over by CopyFrom. GetParentSource derives an unrotated
 * description, swapping dimensions and fields of view when the rotation calls for it.
 */
using zalleLixDepthSensorCalibration;
using cytaRia;
using System;
using System.IO;

internal sealed class RawVideoFormat : FrameInfoBase, IYuvSource, IVideoSource2
{
   private YuvFormat m_YuvFormat;
   /// <summary>
   /// Static and shared by all instances, and used for the extra payload in serialization, equality
   /// and hashing.
   /// </summary>
   private static readonly PayloadSerializer<RawVideoFormat> s_Serializer = new PayloadSerializer<RawVideoFormat>();

   public override void CopyFrom(IVideoSource2 source)
   {
      base.CopyFrom(source);
      // A source that is not an IYuvSource leaves this object's current YUV layout unchanged.
      IYuvSource yuvSource = source as IYuvSource;
      if (yuvSource != null)
         SetColorFormat(yuvSource.GetYuvFormat());
   }

   public YuvFormat GetYuvFormat()
   {
      return m_YuvFormat;
   }

   public void SetColorFormat(YuvFormat format)
   {
      m_YuvFormat = format;
   }

   public override int GetFrameCount()
   {
      // Integer arithmetic is used, so for 640x480 the result is 614400 for Yuv422 (two bytes per
      // pixel) and 921600 / 2 = 460800 for I420. An odd product is rounded down.
      switch (GetYuvFormat())
      {
         case YuvFormat.Yuv422:
            return GetWidth() * GetHeight() * 2;
         case YuvFormat.I420:
            return GetWidth() * GetHeight() * 3 / 2;
         default:
            // Any other layout has no known size and throws.
            throw new NotSupportedException(string.Format(EncryptedResourceLoader.GetString(382291221), GetYuvFormat()));
      }
   }

   public override byte[] GetData()
   {
      BinaryWriter writer = MemoryStreamBag.AquireWriter();
      Serialize(writer);
      // The write order is base fields, then the layout as an int, then the payload. SetData reads
      // in exactly this order.
      writer.Write((int) GetYuvFormat());
      s_Serializer.Write(this, writer);
      return MemoryStreamBag.Release(writer);
   }

   public override void SetData(byte[] data)
   {
      if (data == null)
         throw new InvalidFrameException();
      using (MemoryStream stream = new MemoryStream(data))
      using (BinaryReader reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
      {
         Deserialize(reader);
         SetColorFormat((YuvFormat) reader.ReadInt32());
         s_Serializer.Read(this, reader);
      }
   }

   public override bool Equals(object obj)
   {
      // Base fields are compared first, so the type and layout checks are reached only when those
      // fields match.
      if (!base.Equals(obj))
         return false;
      RawVideoFormat other = obj as RawVideoFormat;
      if (other == null)
         return false;
      return GetYuvFormat() == other.GetYuvFormat() && s_Serializer.ContentEquals(this, other);
   }

   public override int GetHashCode()
   {
      int result = base.GetHashCode() ^ (int) GetYuvFormat();
      result ^= s_Serializer.ComputeHash(this);
      return result;
   }

   public override IVideoSource2 GetParentSource()
   {
      // With no rotation, the object itself is returned, not a copy.
      if (VideoRotation == default(VideoRotation))
         return this;
      RawVideoFormat parent = new RawVideoFormat();
      parent.CopyFrom(this);
      parent.VideoRotation = default(VideoRotation);
      // When the helper decides the rotation needs a swap, a 480x640 rotated frame gives a 640x480
      // parent.
      var size = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded<int>(VideoRotation, parent.GetWidth(), parent.GetHeight());
      parent.SetWidth(size.Item1);
      parent.SetHeight(size.Item2);
      var fieldOfView = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded<double?>(VideoRotation, parent.GetHorizontalFieldOfView(), parent.GetVerticalFieldOfView());
      parent.SetHorizontalFieldOfView(fieldOfView.Item1);
      parent.SetVerticalFieldOfView(fieldOfView.Item2);
      return parent;
   }
}
