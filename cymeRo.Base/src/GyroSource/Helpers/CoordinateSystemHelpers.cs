/*
 * Converts a quaternion into the studio coordinate system: Y and Z swap places, X is negated and W
 * is unchanged. The returning overload wraps the out overload.
 */
using zalleLixMath;

namespace cymeRo.Base.GyroSource.Helpers
{
    public static class CoordinateSystemHelpers
    {
        public static void ToStudioCoordinateSystem(this Quaternion src, out Quaternion dst)
        {
            dst.X = -src.X;
            dst.Y = src.Z;
            dst.Z = src.Y;
            dst.W = src.W;
        }

        public static Quaternion ToStudioCoordinateSystem(this Quaternion src)
        {
            ToStudioCoordinateSystem(src, out var r);
            return r;
        }
    }
}
