namespace libfreenect2Net
{
	/// <summary>
	/// Focal lengths and principal point, in pixels, of the IR (depth) camera at 512 by 424, from
	/// libfreenect2::Freenect2Device::IrCameraParams.
	/// </summary>
	public struct IrCameraParams
	{
		public float Fx, Fy, Cx, Cy;
	}

	/// <summary>
	/// Focal lengths and principal point, in pixels, of the colour camera at 1920 by 1080, from
	/// libfreenect2::Freenect2Device::ColorCameraParams.
	/// </summary>
	public struct ColorCameraParams
	{
		public float Fx, Fy, Cx, Cy;
	}
}
