/*
 * Describes a video frame by adding a YUV chroma format and serializer-handled members to
 * ImageDescriptor. Payload writes the base fields, then the chroma format as an int, then the
 * serializer members. CopyFromByteArray reads them back in that same order, so the two methods
 * must change together. Equality and hashing cover the same three parts, and GetOriginal builds an
 * unrotated copy.
 */
using System;
using System.IO;
using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;

sealed class VideoFrameFormat : ImageDescriptor, IChromaMetadata, IFrameMetadata {
	static readonly MemberSerializer<VideoFrameFormat> serializer = new MemberSerializer<VideoFrameFormat>();
	YuvFormat pixelFormat;
	public override void CopyFrom(IFrameMetadata other) {
		base.CopyFrom(other);
		var o = other as IChromaMetadata;
		// Sources without chroma metadata leave the current pixel format unchanged.
		if (o != null) SetPixelFormat(o.GetChromaFormat());
	}
	public YuvFormat GetChromaFormat() => pixelFormat;
	public void SetPixelFormat(YuvFormat format) {
		pixelFormat = format;
	}

	public override int GetStride() {
		var format = GetChromaFormat();
		// Returns the whole frame's byte size: 640x480 gives 614400 for Yuv422 and 460800 for
		// I420, and any other format throws.
		if (format == YuvFormat.Yuv422) return GetWidth() * GetHeight() * 2;
		if (format == YuvFormat.I420) return GetWidth() * GetHeight() * 3 / 2;
		throw new NotSupportedException("Video format not supported: " + GetChromaFormat());
	}
	public override byte[] Payload() {
		var m = MemoryStreamBag.AquireWriter();
		WriteTo(m);
		m.Write((int) GetChromaFormat());
		serializer.Serialize(this, m);
		return MemoryStreamBag.Release(m);
	}
	public override void CopyFromByteArray(byte[] data) {
		if (data == null) throw new CorruptDataException();
		using (var stream = new MemoryStream(data))
		using (var reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true)) {
			ReadFrom(reader);
			SetPixelFormat((YuvFormat) reader.ReadInt32());
			serializer.Deserialize(this, reader);
		}
	}
	public override bool Equals(object obj) {
		if (!base.Equals(obj)) return false;
		var o = obj as VideoFrameFormat;
		if (o == null) return false;
		return GetChromaFormat() == o.GetChromaFormat() && serializer.AreEqual(this, o);
	}
	public override int GetHashCode() => base.GetHashCode() ^ ((int) GetChromaFormat()) ^ serializer.ComputeChecksum(this);
	public override IFrameMetadata GetOriginal() {
		if (GetRotation() == VideoRotation.None) return this;
		// A rotated frame yields a new copy with its rotation cleared, and this object is left as
		// it is.
		var o = new VideoFrameFormat();
		o.CopyFrom(this);
		o.SetRotation(VideoRotation.None);

		// Need to swap width and height to receive a rotated picture of proper width
		var (width, height) = GetRotation().SwapHorizontalAndVerticalIfNeeded(o.GetWidth(), o.GetHeight());
		o.SetWidth(width);
		o.SetHeight(height);

		// The min and max depth go through the same swap and become the copy's near and far
		// planes.
		var (near, far) = GetRotation().SwapHorizontalAndVerticalIfNeeded(o.GetMinDepth(), o.GetMaxDepth());
		o.SetNearPlane(near);
		o.SetFarPlane(far);
		return o;
	}
}
