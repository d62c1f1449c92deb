/*
 * Adds a Bayer pattern to the base frame information and carries it through copying, byte
 * serialization, equality and hashing. GetData writes the base fields, then the pattern as an
 * Int32, then the fields handled by the PayloadSerializer. SetData reads them back in that same
 * order, so the two methods must change together. GetParentSource gives the unrotated view of this
 * frame information.
 */
using zalleLixDepthSensorCalibration;
using cytaRia;
using System.IO;

/// <summary>
/// Frame information of a depth sensor stream with its Bayer pattern
/// </summary>
internal sealed class DepthCalibrationData : FrameInfoBase, IRotatedVideoSource, IVideoSource2
{
	private BayerPattern _bayerPattern;

	private static readonly PayloadSerializer<DepthCalibrationData> Serializer = new PayloadSerializer<DepthCalibrationData>();

	public override void CopyFrom(IVideoSource2 source)
	{
		base.CopyFrom(source);
		// The pattern is copied only from sources that implement IRotatedVideoSource; any other
		// source leaves the current pattern unchanged.
		IRotatedVideoSource rotatedSource = source as IRotatedVideoSource;
		if (rotatedSource != null)
			SetBayerPattern(rotatedSource.GetBayerPattern());
	}

	public BayerPattern GetBayerPattern()
	{
		return _bayerPattern;
	}

	public void SetBayerPattern(BayerPattern bayerPattern)
	{
		_bayerPattern = bayerPattern;
	}

	public override int GetFrameCount()
	{
		// One count per pixel: 640 by 480 gives 307200.
		return GetWidth() * GetHeight();
	}

	public override byte[] GetData()
	{
		BinaryWriter writer = MemoryStreamBag.AquireWriter();
		Serialize(writer);
		// Must stay between the base fields and the payload to match the read order in SetData.
		writer.Write((int)GetBayerPattern());
		Serializer.Write(this, writer);
		return MemoryStreamBag.Release(writer);
	}

	public override void SetData(byte[] data)
	{
		// Null input is reported as an invalid frame rather than failing inside MemoryStream.
		if (data == null)
			throw new InvalidFrameException();
		using (MemoryStream stream = new MemoryStream(data))
		using (BinaryReader reader = new BinaryReader(stream, MemoryStreamBag.DefaultEncoding, true))
		{
			Deserialize(reader);
			// The enum cast does not check the value, so any Int32 read becomes a BayerPattern.
			SetBayerPattern((BayerPattern)reader.ReadInt32());
			Serializer.Read(this, reader);
		}
	}

	public override bool Equals(object obj)
	{
		if (!base.Equals(obj))
			return false;
		DepthCalibrationData other = obj as DepthCalibrationData;
		if (other == null)
			return false;
		// Equal only when base fields, pattern and serializer content all match.
		return GetBayerPattern() == other.GetBayerPattern() && Serializer.ContentEquals(this, other);
	}

	public override int GetHashCode()
	{
		return base.GetHashCode() ^ (int)GetBayerPattern() ^ Serializer.ComputeHash(this);
	}

	/// <summary>
	/// Returns the unrotated source of this frame information
	/// </summary>
	public override IVideoSource2 GetParentSource()
	{
		// An unrotated frame returns itself, not a copy.
		if (VideoRotation == default(VideoRotation))
			return this;
		DepthCalibrationData parent = new DepthCalibrationData();
		parent.CopyFrom(this);
		parent.VideoRotation = default(VideoRotation);
		(int width, int height) = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(VideoRotation, parent.GetWidth(), parent.GetHeight());
		parent.SetWidth(width);
		parent.SetHeight(height);
		(double? horizontalFieldOfView, double? verticalFieldOfView) = VideoRotationExtensions.SwapHorizontalAndVerticalIfNeeded(VideoRotation, parent.GetHorizontalFieldOfView(), parent.GetVerticalFieldOfView());
		parent.SetHorizontalFieldOfView(horizontalFieldOfView);
		parent.SetVerticalFieldOfView(verticalFieldOfView);
		return parent;
	}
}
