/*
 * Holds a frame's rotation, width, height, optional near and far depth planes and crop region. It
 * writes and reads them in a fixed binary order: width, height, near, far, then the crop pair.
 * Rotation takes no bytes of its own, because it is carried by the signs of the width and height,
 * so ReadFrom must mirror WriteTo exactly. Subclasses supply the stride, payload and original
 * metadata. CopyFrom, Equals and GetHashCode all work over the same six values.
 */
using System;
using System.IO;
using zalleLixDepthSensorCalibration;

internal abstract class ImageDescriptor : IFrameMetadata
{
	private VideoRotation _rotation;
	private int _width;
	private int _height;
	private ByteArrayPair _cropRegion;
	private double? _nearPlane;
	private double? _farPlane;

	public abstract int GetStride();
	public abstract byte[] Payload();
	public abstract void SetPayload(byte[] value);
	public abstract IFrameMetadata GetOriginal();

	public virtual void CopyFrom(IFrameMetadata other)
	{
		SetRotation(other.GetRotation());
		SetWidth(other.GetWidth());
		SetHeight(other.GetHeight());
		SetNearPlane(other.GetMinDepth());
		SetFarPlane(other.GetMaxDepth());
		SetCropRegion(other.GetCropRegion());
	}

	public VideoRotation GetRotation()
	{
		return _rotation;
	}

	public void SetRotation(VideoRotation value)
	{
		_rotation = value;
	}

	public int GetWidth()
	{
		return _width;
	}

	public void SetWidth(int value)
	{
		_width = value;
	}

	public int GetHeight()
	{
		return _height;
	}

	public void SetHeight(int value)
	{
		_height = value;
	}

	public ByteArrayPair GetCropRegion()
	{
		return _cropRegion;
	}

	public void SetCropRegion(ByteArrayPair value)
	{
		_cropRegion = value;
	}

	public double? GetMinDepth()
	{
		return _nearPlane;
	}

	public void SetNearPlane(double? value)
	{
		_nearPlane = value;
	}

	public double? GetMaxDepth()
	{
		return _farPlane;
	}

	public void SetFarPlane(double? value)
	{
		_farPlane = value;
	}

	protected void WriteTo(BinaryWriter bw)
	{
		switch (GetRotation())
		{
		case VideoRotation.Rotation0:
			bw.Write(GetWidth());
			bw.Write(GetHeight());
			break;
		// A negative width alone marks 90 degrees: a 640x480 frame is written as -640, 480, and
		// ReadFrom restores width 640 with Rotation90.
		case VideoRotation.Rotation90:
			bw.Write(-GetWidth());
			bw.Write(GetHeight());
			break;
		case VideoRotation.Rotation180:
			bw.Write(-GetWidth());
			bw.Write(-GetHeight());
			break;
		case VideoRotation.Rotation270:
			bw.Write(GetWidth());
			bw.Write(-GetHeight());
			break;
		default:
			throw new NotSupportedException();
		}

		// A missing depth is written as -1, and on reading any value of zero or below becomes
		// null, so non-positive depths do not survive a round trip as numbers.
		bw.Write(GetMinDepth() ?? -1d);
		bw.Write(GetMaxDepth() ?? -1d);
		SerializationExtensions.WriteTilePair(bw, GetCropRegion());
	}

	protected void ReadFrom(BinaryReader br)
	{
		SetWidth(br.ReadInt32());
		SetHeight(br.ReadInt32());

		// Both signs are checked before either one alone, since a pair of negatives means 180
		// degrees rather than 90 or 270.
		if (GetWidth() < 0 && GetHeight() < 0)
		{
			SetRotation(VideoRotation.Rotation180);
			SetWidth(-GetWidth());
			SetHeight(-GetHeight());
		}
		else if (GetWidth() < 0)
		{
			SetRotation(VideoRotation.Rotation90);
			SetWidth(-GetWidth());
		}
		else if (GetHeight() < 0)
		{
			SetRotation(VideoRotation.Rotation270);
			SetHeight(-GetHeight());
		}
		else
		{
			SetRotation(VideoRotation.Rotation0);
		}

		SetNearPlane(br.ReadDouble());
		if (GetMinDepth() <= 0) SetNearPlane(null);

		SetFarPlane(br.ReadDouble());
		if (GetMaxDepth() <= 0) SetFarPlane(null);

		SetCropRegion(SerializationExtensions.ReadTilePair(br));
	}

	public override bool Equals(object obj)
	{
		if (!(obj is ImageDescriptor other))
			return false;

		// Nullable depths compare with lifted equality, so two null planes match and a null never
		// equals a number.
		return
			GetRotation() == other.GetRotation() &&
			GetWidth() == other.GetWidth() &&
			GetHeight() == other.GetHeight() &&
			GetMinDepth() == other.GetMinDepth() &&
			GetMaxDepth() == other.GetMaxDepth() &&
			GetCropRegion().Equals(other.GetCropRegion());
	}

	public override int GetHashCode()
	{
		// Null depths hash as -1, the same value WriteTo stores for them.
		double minDepth = GetMinDepth() ?? -1;
		double maxDepth = GetMaxDepth() ?? -1;

		return (int)GetRotation() ^ GetWidth() ^ GetHeight() ^ minDepth.GetHashCode() ^ maxDepth.GetHashCode() ^ GetCropRegion().GetHashCode();
	}
}
