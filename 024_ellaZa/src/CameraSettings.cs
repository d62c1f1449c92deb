/*
 * Describes a frame's image settings, adding an optional quality value from 1 to 100 to the base
 * descriptor's fields. Payload writes the base fields, then the quality as a 32-bit integer with
 * -1 for none, then the members handled by the shared serializer. SetPayload reads them back in
 * that same order, so the two must change together. Equals and GetHashCode cover the same three
 * parts, and GetOriginal derives an unrotated copy.
 */
using System;
using System.IO;
using zalleLixDepthSensorCalibration;
using cytaRia;

internal sealed class CameraSettings : ImageDescriptor, IOptionalIndexMetadata, IFrameMetadata
{
    private int? quality;
    /// <summary>
    /// One serializer instance is shared by all CameraSettings objects and handles the members
    /// beyond the base fields and quality, for payload, equality and hash code alike.
    /// </summary>
    private static readonly MemberSerializer<CameraSettings> Serializer
        = new MemberSerializer<CameraSettings>();

    public override void CopyFrom(IFrameMetadata source)
    {
        base.CopyFrom(source);
        // Quality is copied only from sources that expose it; otherwise the current value is kept,
        // not cleared.
        IOptionalIndexMetadata description = source as IOptionalIndexMetadata;
        if (description != null)
        {
            SetQuality(description.GetOptionalIndex());
        }
    }

    public int? GetOptionalIndex() => quality;

    /// <summary>
    /// Sets the value in the range [ 1 .. 100 ]; a value outside of it clears it.
    /// </summary>
    public void SetQuality(int? value)
    {
        // A null value passes through unchanged because lifted comparisons with null are false; 0
        // or 101 become null, while 1 and 100 are kept.
        if (value < 1 || value > 100)
        {
            value = null;
        }
        quality = value;
    }

    /// <summary>
    /// Three bytes per pixel for the whole image, so 640 by 480 gives 921600.
    /// </summary>
    public override int GetStride() => GetWidth() * GetHeight() * (2 + 1);

    public override byte[] Payload()
    {
        var writer = MemoryStreamBag.AquireWriter();
        WriteTo(writer);
        // -1 marks a missing quality; on reading, it fails the range check in SetQuality and
        // becomes null again.
        writer.Write(GetOptionalIndex() ?? -1);
        Serializer.Serialize(this, writer);
        return MemoryStreamBag.Release(writer);
    }

    public override void SetPayload(byte[] bytes)
    {
        if (bytes == null)
        {
            throw new CorruptDataException();
        }

        using (var stream = new MemoryStream(bytes))
        using (var reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, leaveOpen: true))
        {
            ReadFrom(reader);
            SetQuality(new int?(reader.ReadInt32()));
            Serializer.Deserialize(this, reader);
        }
    }

    public override bool Equals(object obj)
    {
        if (!base.Equals(obj))
        {
            return false;
        }

        CameraSettings other = obj as CameraSettings;
        return other != null
            && GetOptionalIndex() == other.GetOptionalIndex()
            && Serializer.AreEqual(this, other);
    }

    public override int GetHashCode()
    {
        // A missing quality hashes as -1, matching its payload encoding, and equal objects get
        // equal hashes because Equals compares the same parts.
        return base.GetHashCode()
            ^ (GetOptionalIndex() ?? -1)
            ^ Serializer.ComputeChecksum(this);
    }

    /// <summary>
    /// Create a copy without rotation, with width, height and depth range swapped
    /// according to the rotation of this instance.
    /// </summary>
    public override IFrameMetadata GetOriginal()
    {
        if (GetRotation() == VideoRotation.VR0)
        {
            // Already unrotated, so the same instance is returned rather than a copy.
            return this;
        }

        var description = new CameraSettings();
        description.CopyFrom(this);
        description.SetRotation(VideoRotation.VR0);
        // The rotation is read from this instance because the copy's has already been reset to
        // VR0; when the swap applies, a 640 by 480 source becomes 480 by 640.
        var rotated = GetRotation().SwapHorizontalAndVerticalIfNeeded(description.GetWidth(), description.GetHeight());
        description.SetWidth(rotated.Item1);
        description.SetHeight(rotated.Item2);
        // Minimum and maximum depth go through the same swap and are stored as near and far
        // planes.
        var rotated2 = GetRotation().SwapHorizontalAndVerticalIfNeeded(description.GetMinDepth(), description.GetMaxDepth());
        description.SetNearPlane(rotated2.Item1);
        description.SetFarPlane(rotated2.Item2);
        return description;
    }
}
