/*
 * Describes a depth video frame by adding a bitmap pixel format to the base frame fields, and
 * converts that description to and from a byte array. GetData writes the base fields, then the
 * format as an Int32, then the payload fields. SetData reads them back in that same order, so the
 * two methods must change together. Equality and hashing combine the same three parts.
 * GetParentSource gives the unrotated form of a rotated frame.
 */
using cytaRia;
using cytaRia.Imaging;
using System;
using System.IO;

internal sealed class DepthFrameInfo : FrameInfoBase, IBitmapFormatProvider, IVideoSource2
{
    /// <summary>
    /// A single serializer shared by all instances; it is built once in the static constructor and
    /// handles the fields beyond the base ones and the format.
    /// </summary>
    private static readonly PayloadSerializer<DepthFrameInfo> SerializableFields;
    private BitmapFormat pixelFormat;
    static DepthFrameInfo()
    {
        SerializableFields = new PayloadSerializer<DepthFrameInfo>();
    }

    public override void CopyFrom(IVideoSource2 source)
    {
        base.CopyFrom(source);
        // Only a source that also provides a bitmap format passes it on; otherwise this frame
        // keeps its current format.
        IBitmapFormatProvider formatProvider = source as IBitmapFormatProvider;
        if (formatProvider != null)
        {
            SetPixelFormat(formatProvider.GetBitmapFormat());
        }
    }

    public BitmapFormat GetBitmapFormat()
    {
        return this.pixelFormat;
    }

    public void SetPixelFormat(BitmapFormat format)
    {
        this.pixelFormat = format;
    }

    /// <summary>
    /// Calculates the size of the image data.
    /// </summary>
    /// <returns>Number of bytes needed to store the image data.</returns>
    public override int GetFrameCount()
    {
        int width = GetWidth();
        int height = GetHeight();

        // For example, a 640 by 480 frame whose format gives 2 bytes per pixel needs 614,400
        // bytes.
        return width * height * GetBitmapFormat().BytesPerPixel();
    }

    public override byte[] GetData()
    {
        BinaryWriter wr = MemoryStreamBag.AquireWriter();
        Serialize(wr);
        // The format goes between the base fields and the payload fields, which is the position
        // SetData reads it from.
        wr.Write((Int32)GetBitmapFormat());
        SerializableFields.Write(this, wr);

        return MemoryStreamBag.Release(wr);
    }

    public override void SetData(byte[] data)
    {
        if (data == null)
        {
            // A null array is rejected at once; any other array goes to the readers as it is.
            throw new InvalidFrameException();
        }

        using (MemoryStream ms = new MemoryStream(data))
        using (BinaryReader r = new BinaryReader(ms, MemoryStreamBag.DefaultEncoding, true))
        {
            Deserialize(r);
            SetPixelFormat((BitmapFormat)r.ReadInt32());
            SerializableFields.Read(this, r);
        }
    }

    public override bool Equals(object obj)
    {
        if (!base.Equals(obj))
            return false;

        DepthFrameInfo other = obj as DepthFrameInfo;
        if (other == null)
            return false;

        return GetBitmapFormat() == other.GetBitmapFormat() &&
                SerializableFields.ContentEquals(this, other);
    }

    public override int GetHashCode()
    {
        int hash = base.GetHashCode();

        hash = hash ^ (Int32)GetBitmapFormat();
        hash = hash ^ SerializableFields.ComputeHash(this);

        return hash;
    }

    public override IVideoSource2 GetParentSource()
    {
        // A frame with the default rotation is its own parent and is returned itself, not copied.
        if (VideoRotation == default(zalleLixDepthSensorCalibration.VideoRotation))
            return this;

        DepthFrameInfo rotated = new DepthFrameInfo();
        rotated.CopyFrom(this);
        // The copy takes the default rotation, while the swap calls below still pass this frame's
        // rotation to decide whether width and height, and the two fields of view, trade places.
        rotated.VideoRotation = default(zalleLixDepthSensorCalibration.VideoRotation);

        (int width, int height) = zalleLixDepthSensorCalibration.VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(
            VideoRotation, rotated.GetWidth(), rotated.GetHeight());
        rotated.SetWidth(width);
        rotated.SetHeight(height);

        (double? horizontalFieldOfView, double? verticalFieldOfView) = zalleLixDepthSensorCalibration.VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(
            VideoRotation, rotated.GetHorizontalFieldOfView(), rotated.GetVerticalFieldOfView());
        rotated.SetHorizontalFieldOfView(horizontalFieldOfView);
        rotated.SetVerticalFieldOfView(verticalFieldOfView);

        return rotated;
    }
}
