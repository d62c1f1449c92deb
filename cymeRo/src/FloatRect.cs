/// <summary>
/// Float copy of a rectangle; the right and bottom edges are computed from width and height, not
/// stored.
/// </summary>
internal struct FloatRect
{
	/// <summary>
	/// X-coordinate of the top-left corner of the rectangle
	/// </summary>
	public float X;
	/// <summary>
	/// Y-coordinate of the top-left corner of the rectangle
	/// </summary>
	public float Y;
	/// <summary>
	/// Width of the rectangle
	/// </summary>
	public float Width;
	/// <summary>
	/// Height of the rectangle
	/// </summary>
	public float Height;

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="rect">Rectangle with integer coordinates</param>
	public FloatRect(SharpDX.Rectangle rect)
	{
		// Integer coordinates convert to float exactly up to 2^24, far beyond any image size.
		this.X = rect.X;
		this.Y = rect.Y;
		this.Width = rect.Width;
		this.Height = rect.Height;
	}

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="left">X-coordinate of the top-left corner of the rectangle</param>
	/// <param name="top">Y-coordinate of the top-left corner of the rectangle</param>
	/// <param name="width">Width of the rectangle</param>
	/// <param name="height">Height of the rectangle</param>
	public FloatRect(float left, float top, float width, float height)
	{
		this.X = left;
		this.Y = top;
		this.Width = width;
		this.Height = height;
	}

	/// <summary>
	/// X-coordinate of the top-left corner of the rectangle
	/// </summary>
	public float Left { get { return X; } }
	/// <summary>
	/// X-coordinate of the bottom-right corner of the rectangle
	/// </summary>
	public float Right() { return Left + Width; }
	/// <summary>
	/// Y-coordinate of the top-left corner of the rectangle
	/// </summary>
	public float Top { get { return Y; } }
	/// <summary>
	/// Y-coordinate of the bottom-right corner of the rectangle
	/// </summary>
	public float Bottom() { return Top + Height; }
}
