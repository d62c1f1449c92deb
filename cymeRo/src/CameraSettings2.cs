/*
 * Holds video frame settings plus an optional quality value from 1 to 100, and converts them to a
 * byte array and back. GetData writes the base fields, then the quality as an int, then the fields
 * handled by the shared serializer, and SetData reads them in that same order, so the two must
 * change together. Equality and hashing combine the base result, the quality and the serializer's
 * content checks. GetParentSource yields an unrotated view of the same settings.
 */
using System.IO;
using zalleLixDepthSensorCalibration;
using cytaRia;

internal sealed class CameraSettings2 : FrameInfoBase, IOptionalCountSource, IVideoSource2
{
    private int?                                                quality;
    private static readonly PayloadSerializer<CameraSettings2>  serializer = new PayloadSerializer<CameraSettings2>();

    public override void CopyFrom(IVideoSource2 source)
    {
        base.CopyFrom(source);
        // Quality is copied only when the source also implements IOptionalCountSource; otherwise
        // this instance keeps its own. Going through SetQuality means out-of-range values arrive
        // as null.
        var other = source as IOptionalCountSource;
        if (other != null)
            SetQuality(other.GetQuality());
    }

    public int? GetQuality()
    {
        return quality;
    }

    public void SetQuality(int? value)
    {
        // Comparisons with a null int? are false, so null passes through unchanged; 0 or 101
        // become null, while 1 and 100 are kept.
        if (value < 1 || value > 100)
            value = null;
        quality = value;
    }

    public override int GetFrameCount()
    {
        // Width times height times three, for example 640 by 480 gives 921600.
        return GetWidth() * GetHeight() * 3;
    }

    public override byte[] GetData()
    {
        BinaryWriter writer = MemoryStreamBag.AquireWriter();
        Serialize(writer);
        // A missing quality is written as -1; on read, SetQuality turns -1 back into null because
        // it is below 1.
        writer.Write(GetQuality().GetValueOrDefault(-1));
        serializer.Write(this, writer);
        return MemoryStreamBag.Release(writer);
    }

    public override void SetData(byte[] data)
    {
        if (data == null)
            throw new InvalidFrameException();

        using (var stream = new MemoryStream(data))
        using (var reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
        {
            Deserialize(reader);
            SetQuality(reader.ReadInt32());
            serializer.Read(this, reader);
        }
    }

    public override bool Equals(object obj)
    {
        if (!base.Equals(obj))
            return false;

        var other = obj as CameraSettings2;
        if (other == null)
            return false;

        return GetQuality() == other.GetQuality() && serializer.ContentEquals(this, other);
    }

    public override int GetHashCode()
    {
        // Uses the same -1 for a missing quality as GetData, so two instances with null quality
        // that compare equal also hash alike.
        return base.GetHashCode() ^ GetQuality().GetValueOrDefault(-1) ^ serializer.ComputeHash(this);
    }

    public override IVideoSource2 GetParentSource()
    {
        // An unrotated instance returns itself rather than a copy.
        if (VideoRotation == VideoRotation.None)
            return this;

        var result = new CameraSettings2();
        result.CopyFrom(this);
        result.VideoRotation = VideoRotation.None;

        // VideoRotation here is this instance's original rotation, since the copy's rotation was
        // already reset to None.
        var (width, height) = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(VideoRotation, result.GetWidth(), result.GetHeight());
        result.SetWidth(width);
        result.SetHeight(height);

        var (horizontalFieldOfView, verticalFieldOfView) = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(VideoRotation, result.GetHorizontalFieldOfView(), result.GetVerticalFieldOfView());
        result.SetHorizontalFieldOfView(horizontalFieldOfView);
        result.SetVerticalFieldOfView(verticalFieldOfView);

        return result;
    }
}
