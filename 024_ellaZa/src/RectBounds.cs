/// <summary>
/// Границы прямоугольника.
/// </summary>
internal sealed class RectBounds
{
    public readonly int X;
    public readonly int Y;
    public readonly int Width;
    public readonly int Height;

    /// <summary>
    /// Stores the values as given, with no check that width or height is non-negative.
    /// </summary>
    public RectBounds(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }
}
