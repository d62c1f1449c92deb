/*
 * Holds the frame geometry shared by video sources: width, height, rotation, optional horizontal
 * and vertical field of view, and a background pixel buffer pair. Subclasses supply the frame
 * count, the data and the parent source. CopyFrom pulls these values from another IVideoSource2.
 * Serialize and Deserialize use a fixed binary layout of two Int32 dimensions, two doubles, then
 * the background via BinaryGuard. The rotation is folded into the signs of the dimensions, so it
 * needs no field of its own. Equality and hashing cover only these shared values.
 */
using System.IO;
using zalleLixDepthSensorCalibration;

internal abstract class FrameInfoBase : IVideoSource2
{
    int width;
    int height;
    VideoRotation rotation;
    PixelBufferPair background;
    double? horizontalFieldOfView;
    double? verticalFieldOfView;

    public abstract int GetFrameCount();
    public abstract byte[] GetData();
    public abstract void SetData(byte[] data);
    public abstract IVideoSource2 GetParentSource();

    public virtual void CopyFrom(IVideoSource2 v)
    {
        VideoRotation = v.VideoRotation;
        SetWidth(v.GetWidth());
        SetHeight(v.GetHeight());
        SetHorizontalFieldOfView(v.GetHorizontalFieldOfView());
        SetVerticalFieldOfView(v.GetVerticalFieldOfView());
        Background = v.Background;
    }

    public VideoRotation VideoRotation 
    { 
        get
        {
            return rotation;
        }
        set
        {
            rotation = value;
        } 
    }

    public int GetWidth()
    {
        return width;
    }

    public void SetWidth(int value)
    {
        width = value;
    }

    public int GetHeight()
    {
        return height;
    }

    public void SetHeight(int value)
    {
        height = value;
    }

    public PixelBufferPair Background
    {
        get
        {
            return background;
        }
        set
        {
            background = value;
        }
    }

    public double? GetHorizontalFieldOfView()
    {
        return horizontalFieldOfView;
    }

    public void SetHorizontalFieldOfView(double? value)
    {
        horizontalFieldOfView = value;
    }

    public double? GetVerticalFieldOfView()
    {
        return verticalFieldOfView;
    }

    public void SetVerticalFieldOfView(double? value)
    {
        verticalFieldOfView = value;
    }

    protected void Serialize(BinaryWriter writer)
    {
        // Rotation is stored by negating dimensions: Angle90 negates width, Angle270 negates
        // height, Angle180 negates both, and None leaves both positive. Example: a 640x480 frame
        // at Angle270 writes 640 and -480. Any other rotation throws NotSupportedException before
        // anything is written.
        switch (VideoRotation)
        {
            case VideoRotation.None:
                writer.Write(GetWidth());
                writer.Write(GetHeight());
                break;
            case VideoRotation.Angle90:
                writer.Write(-GetWidth());
                writer.Write(GetHeight());
                break;
            case VideoRotation.Angle270:
                writer.Write(GetWidth());
                writer.Write(-GetHeight());
                break;
            case VideoRotation.Angle180:
                writer.Write(-GetWidth());
                writer.Write(-GetHeight());
                break;
            default:
                throw new System.NotSupportedException();
        }
        // A missing field of view is written as -1. Deserialize maps any value of zero or below
        // back to null, so a stored 0 also returns as null.
        writer.Write(GetHorizontalFieldOfView() ?? -1);
        writer.Write(GetVerticalFieldOfView() ?? -1);
        BinaryGuard.WriteTilePair(writer, Background);
    }

    /// <summary>
    /// Must read the fields in the same order Serialize writes them.
    /// </summary>
    protected void Deserialize(BinaryReader reader)
    {
        SetWidth(reader.ReadInt32());
        SetHeight(reader.ReadInt32());
        // Both negative means Angle180. This is checked first so it is not taken for Angle90 or
        // Angle270.
        if (GetWidth() < 0 && GetHeight() < 0)
        {
            VideoRotation = VideoRotation.Angle180;
            SetWidth(-GetWidth());
            SetHeight(-GetHeight());
        }
        else if (GetWidth() < 0)
        {
            VideoRotation = VideoRotation.Angle90;
            SetWidth(-GetWidth());
        }
        else if (GetHeight() < 0)
        {
            VideoRotation = VideoRotation.Angle270;
            SetHeight(-GetHeight());
        }
        else
            VideoRotation = VideoRotation.None;
        SetHorizontalFieldOfView(reader.ReadDouble());
        if (GetHorizontalFieldOfView() <= 0)
            SetHorizontalFieldOfView(null);
        SetVerticalFieldOfView(reader.ReadDouble());
        if (GetVerticalFieldOfView() <= 0)
            SetVerticalFieldOfView(null);
        Background = BinaryGuard.ReadTilePair(reader);
    }

    public override bool Equals(object obj)
    {
        if (!(obj is FrameInfoBase p))
        {
            return false;
        }

        // Nullable fields compare with lifted operators, so two null fields of view count as equal
        // and null against a value does not. Frame data and frame count take no part.
        if (VideoRotation != p.VideoRotation ||
            GetWidth() != p.GetWidth() ||
            GetHeight() != p.GetHeight() ||
            GetHorizontalFieldOfView() != p.GetHorizontalFieldOfView() ||
            GetVerticalFieldOfView() != p.GetVerticalFieldOfView() ||
            !Background.Equals(p.Background))
        {
            return false;
        }

        return true;
    }

    public override int GetHashCode()
    {
        // A null field of view hashes like -1. This is fine because equal objects still hash
        // equally.
        return (int)VideoRotation ^ GetWidth() ^ GetHeight() ^ (GetHorizontalFieldOfView() ?? -1).GetHashCode() ^ (GetVerticalFieldOfView() ?? -1).GetHashCode() ^ Background.GetHashCode();
    }
}
