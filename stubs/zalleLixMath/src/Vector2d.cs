// Stand-in: replaces Vector2d of the maker's zalleLixMath library, which no part holds. Written from its callers.
using System;

namespace zalleLixMath
{
    /// <summary>
    /// Two-component double vector. A struct with public fields, so callers can fill it in place.
    /// </summary>
    public struct Vector2d
    {
        public double X;
        public double Y;

        public Vector2d(double value)
        {
            X = Y = value;
        }

        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double Length => Math.Sqrt(X * X + Y * Y);

        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);

        public static Vector2d operator *(double k, Vector2d a) => new Vector2d(k * a.X, k * a.Y);
    }
}
