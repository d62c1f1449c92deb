namespace libfreenect2Net
{
	/// <summary>
	/// Kind of a frame handed to a listener; the values of libfreenect2::Frame::Type.
	/// </summary>
	public enum FrameType
	{
		Color = 1,
		Ir = 2,
		Depth = 4
	}
}
