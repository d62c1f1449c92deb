/// <summary>
/// Carries a frame index, a grid of 2D points and a sample count through plain get/set pairs;
/// SetGrid keeps the caller's array itself, so later edits to it show through GetGrid.
/// </summary>
sealed class LookupGrid
{
    int frameIndex;
    zalleLixMath.Vector2d[,] grid;
    int sampleCount;

    public int GetFrameIndex()
    {
        return frameIndex;
    }

    public void SetFrameIndex(int value)
    {
        frameIndex = value;
    }

    public zalleLixMath.Vector2d[,] GetGrid()
    {
        return grid;
    }

    public void SetGrid(zalleLixMath.Vector2d[,] value)
    {
        grid = value;
    }

    public int GetSampleCount()
    {
        return sampleCount;
    }

    public void SetSampleCount(int value)
    {
        sampleCount = value;
    }
}
