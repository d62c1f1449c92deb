// Written from the callers in cymeRo: no file of the first commit declares it.
namespace zensaNix.VideoPanel
{
    /// <summary>
    /// What one video screen shows of a camera's colour and depth channels.
    /// </summary>
    public enum VideoScreenLayout
    {
        Color,
        Depth,
        ColorInDepth,
        DepthAndColor,
    }
}
