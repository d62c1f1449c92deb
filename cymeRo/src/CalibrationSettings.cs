using System;
using System.IO;

using zalleLixDepthSensorCalibration;

using cytaRia;

internal sealed class CalibrationSettings : FrameInfoBase, IRotationSource, IVideoSource2
{
    private static readonly PayloadSerializer<CalibrationSettings> serializer = new PayloadSerializer<CalibrationSettings>();

    private BayerPattern bayerPattern;
    /// <summary>
    /// The quality stays at 100 until a copied source or loaded data sets it.
    /// </summary>
    private Int32 quality = 100;

    public CalibrationSettings()
    {
    }

    public override void CopyFrom(IVideoSource2 source)
    {
        base.CopyFrom(source);

        // A rotation source supplies both the pattern and the quality. A rotated source supplies
        // only the pattern, and a count source supplies only the quality. The checks run in that
        // order and only the first match applies.
        if (source is IRotationSource rotationSource)
        {
            this.SetBayerPattern(rotationSource.GetBayerPattern());
            this.SetQuality(rotationSource.GetQuality());
            return;
        }

        if (source is IRotatedVideoSource rotatedSource)
        {
            this.SetBayerPattern(rotatedSource.GetBayerPattern());
            return;
        }

        if (source is IOptionalCountSource countSource && countSource.GetQuality().HasValue)
        {
            this.SetQuality(countSource.GetQuality().Value);
        }
    }

    public BayerPattern GetBayerPattern()
    {
        return this.bayerPattern;
    }

    public void SetBayerPattern(BayerPattern bayerPattern)
    {
        this.bayerPattern = bayerPattern;
    }

    public Int32 GetQuality()
    {
        return this.quality;
    }

    public void SetQuality(Int32 quality)
    {
        this.quality = quality;
    }

    public override Int32 GetFrameCount()
    {
        // The frame count is width times height. For example, 640x480 gives 307200.
        return this.GetWidth() * this.GetHeight();
    }

    public override byte[] GetData()
    {
        // The write order here is the base fields, then the pattern, then the quality, then the
        // payload. SetData reads them back in the same order, so the two must stay in step.
        BinaryWriter bw = MemoryStreamBag.AquireWriter();
        this.Serialize(bw);
        bw.Write((Int32)this.GetBayerPattern());
        bw.Write(this.GetQuality());
        serializer.Write(this, bw);
        return MemoryStreamBag.Release(bw);
    }

    public override void SetData(byte[] data)
    {
        if (data == null)
        {
            // Null data is rejected before any field changes, so a failed call leaves the current
            // state as it was.
            throw new InvalidFrameException();
        }

        using (MemoryStream stream = new MemoryStream(data))
        using (BinaryReader br = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
        {
            this.Deserialize(br);
            this.SetBayerPattern((BayerPattern)br.ReadInt32());
            this.SetQuality(br.ReadInt32());
            serializer.Read(this, br);
        }
    }

    public override bool Equals(Object obj)
    {
        if (!base.Equals(obj))
        {
            return false;
        }

        if (!(obj is CalibrationSettings other))
        {
            return false;
        }

        return this.GetBayerPattern() == other.GetBayerPattern()
            && this.GetQuality() == other.GetQuality()
            && serializer.ContentEquals(this, other);
    }

    public override Int32 GetHashCode()
    {
        // The hash uses the same parts as Equals, so equal objects hash the same.
        return base.GetHashCode() ^ (Int32)this.GetBayerPattern() ^ this.GetQuality() ^ serializer.ComputeHash(this);
    }

    public override IVideoSource2 GetParentSource()
    {
        // With the default rotation this object is already its own parent, and no copy is made.
        if (this.VideoRotation == default(VideoRotation))
        {
            return this;
        }

        CalibrationSettings parent = new CalibrationSettings();
        parent.CopyFrom(this);
        parent.VideoRotation = default(VideoRotation);

        (int width, int height) = this.VideoRotation.SwapHorizontalAndVerticalIfNeeded<int>(parent.GetWidth(), parent.GetHeight());
        parent.SetWidth(width);
        parent.SetHeight(height);

        (double? horizontalFieldOfView, double? verticalFieldOfView) = this.VideoRotation.SwapHorizontalAndVerticalIfNeeded<double?>(parent.GetHorizontalFieldOfView(), parent.GetVerticalFieldOfView());
        parent.SetHorizontalFieldOfView(horizontalFieldOfView);
        parent.SetVerticalFieldOfView(verticalFieldOfView);

        return parent;
    }
}
