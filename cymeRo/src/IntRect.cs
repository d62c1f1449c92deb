/// <summary>
/// Immutable integer rectangle stored as left, top, right and bottom edges. IsEmpty reports empty
/// when right or bottom is zero, whatever left and top are, so the default Empty value counts as
/// empty.
/// </summary>
internal struct IntRect
{
    public static readonly IntRect Empty;

    private readonly int left;
    private readonly int top;
    private readonly int right;
    private readonly int bottom;

    public IntRect(int left, int top, int right, int bottom)
    {
        this.left = left;
        this.top = top;
        this.right = right;
        this.bottom = bottom;
    }

    public int GetLeft()
    {
        return left;
    }

    public int GetTop()
    {
        return top;
    }

    public int GetRight()
    {
        return right;
    }

    public int GetBottom()
    {
        return bottom;
    }

    public bool IsEmpty()
    {
        if (GetRight() == 0)
            return true;
        return GetBottom() == 0;
    }
}
