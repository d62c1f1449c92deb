namespace libfreenect2Net
{
	/// <summary>
	/// Pixel format of a frame; each value stands for the libfreenect2::Frame::Format of the same name.
	/// </summary>
	public enum FrameDataFormat
	{
		Invalid,
		Raw,
		Float,
		Bgrx,
		Rgbx,
		Gray
	}
}
