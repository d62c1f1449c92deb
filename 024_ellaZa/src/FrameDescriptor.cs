/*
 * Adds a pixel format and binary persistence to the shared image metadata. Payload writes the base
 * fields, the format and the reflected members into a pooled writer, and SetPayload reads them
 * back. Equals and GetHashCode cover the same three parts. GetOriginal gives the unrotated view of
 * a rotated frame.
 */
using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;
using System;
using System.IO;

internal sealed class FrameDescriptor : ImageDescriptor, IPixelFormatMetadata, IFrameMetadata
{
    private BitmapFormat format;
    /// <summary>
    /// All instances share one member serializer, which the static constructor builds once;
    /// Payload, SetPayload, Equals and GetHashCode all use it.
    /// </summary>
    private static readonly MemberSerializer<FrameDescriptor> serializer;

    static FrameDescriptor()
    {
        serializer = new MemberSerializer<FrameDescriptor>();
    }

    public override void CopyFrom(IFrameMetadata source)
    {
        IPixelFormatMetadata pixelFormatMetadata = null;
        base.CopyFrom(source);
        // A source without pixel format data copies only the base fields, and the format keeps its
        // current value.
        pixelFormatMetadata = source as IPixelFormatMetadata;
        if (pixelFormatMetadata != null)
        {
            SetFormat(pixelFormatMetadata.GetFormat());
        }
    }

    public BitmapFormat GetFormat()
    {
        return this.format;
    }

    public void SetFormat(BitmapFormat format)
    {
        this.format = format;
    }

    public override int GetStride()
    {
        // Multiplies all three factors, so the result is the byte size of the whole image: 640 by
        // 480 at 2 bytes per pixel gives 614400.
        return base.GetWidth() * base.GetHeight() * this.GetFormat().BytesPerPixel();
    }

    /// <summary>
    /// The write order is base fields, then the format as an Int32, then the member-serialized
    /// fields. SetPayload reads in exactly this order, so the two methods must change together.
    /// </summary>
    public override byte[] Payload()
    {
        BinaryWriter binaryWriter = MemoryStreamBag.AquireWriter();
        this.WriteTo(binaryWriter);
        binaryWriter.Write((int)this.GetFormat());
        FrameDescriptor.serializer.Serialize(this, binaryWriter);
        return MemoryStreamBag.Release(binaryWriter);
    }

    public override void SetPayload(byte[] bytes)
    {
        // A null payload throws CorruptDataException, and the stream over the bytes is opened
        // read-only.
        using (BinaryReader binaryReader = new BinaryReader(new MemoryStream(bytes ?? throw new CorruptDataException(), false), MemoryStreamBag.DefaultEncoding))
        {
            this.ReadFrom(binaryReader);
            this.SetFormat((BitmapFormat)binaryReader.ReadInt32());
            FrameDescriptor.serializer.Deserialize(this, binaryReader);
        }
    }

    public override bool Equals(object obj)
    {
        FrameDescriptor other = null;
        bool flag = base.Equals(obj);
        bool result;
        if (!flag)
        {
            result = false;
        }
        else
        {
            other = obj as FrameDescriptor;
            if (other == null)
            {
                result = false;
            }
            else
            {
                bool sameFormat = this.GetFormat() == other.GetFormat();
                if (sameFormat)
                {
                    return FrameDescriptor.serializer.AreEqual(this, other);
                }
                result = false;
            }
        }
        return result;
    }

    public override int GetHashCode()
    {
        int num = base.GetHashCode();
        num ^= (int)this.GetFormat();
        return num ^ FrameDescriptor.serializer.ComputeChecksum(this);
    }

    public override IFrameMetadata GetOriginal()
    {
        // An unrotated frame returns itself rather than a copy, so changing the result changes
        // this descriptor.
        bool flag = this.GetRotation() == VideoRotation.None;
        IFrameMetadata result;
        if (flag)
        {
            result = this;
        }
        else
        {
            FrameDescriptor copy = new FrameDescriptor();
            copy.CopyFrom(this);
            copy.SetRotation(VideoRotation.None);
            // The helper uses the rotation to decide whether to swap. The width and height come
            // from the copy, which still holds the rotated size.
            ValueTuple<int, int> size = this.GetRotation().SwapHorizontalAndVerticalIfNeeded<int>(copy.GetWidth(), copy.GetHeight());
            copy.SetWidth(size.Item1);
            copy.SetHeight(size.Item2);
            // The min and max depth go through the same swap helper and are stored as the near and
            // far planes.
            ValueTuple<double?, double?> depth = this.GetRotation().SwapHorizontalAndVerticalIfNeeded<double?>(copy.GetMinDepth(), copy.GetMaxDepth());
            copy.SetNearPlane(depth.Item1);
            copy.SetFarPlane(depth.Item2);
            result = copy;
        }
        return result;
    }
}
