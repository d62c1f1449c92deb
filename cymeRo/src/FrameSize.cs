/// <summary>
/// Immutable width and height pair read through methods; the constructor applies no range checks.
/// </summary>
internal struct FrameSize
{
    private readonly int width;
    private readonly int height;

    public FrameSize(int width, int height)
    {
        this.width = width;
        this.height = height;
    }

    public int Width()
    {
        return width;
    }

    public int Height()
    {
        return height;
    }
}
