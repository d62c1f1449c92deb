// Stand-in: replaces Point2d of the maker's zalleLixMath library, which no part holds. Written from its callers.
namespace zalleLixMath
{
    /// <summary>
    /// Integer point or offset in an image, in pixels.
    /// </summary>
    public struct Point2d
    {
        public int X;
        public int Y;

        public Point2d(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
