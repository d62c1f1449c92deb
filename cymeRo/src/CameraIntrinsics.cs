internal sealed class CameraIntrinsics
{
	private readonly int width;

	private readonly int height;

	private readonly double focalX;

	private readonly double focalY;

	private readonly double skew;

	public CameraIntrinsics(int width, int height, double focalX, double focalY, double skew)
	{
		this.width = width;
		this.height = height;
		this.focalX = focalX;
		this.focalY = focalY;
		this.skew = skew;
	}

	public int GetWidth()
	{
		return this.width;
	}

	public int GetHeight()
	{
		return this.height;
	}

	public double GetFocalX()
	{
		return this.focalX;
	}

	public double GetFocalY()
	{
		return this.focalY;
	}

	public double GetSkew()
	{
		return this.skew;
	}
}
