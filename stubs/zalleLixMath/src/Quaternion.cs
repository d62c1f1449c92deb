// Stand-in: replaces Quaternion of the maker's zalleLixMath library, which no part holds. Written from its callers.
namespace zalleLixMath
{
    /// <summary>
    /// Rotation quaternion W + Xi + Yj + Zk. A struct with public fields, so callers can fill it
    /// through out parameters.
    /// </summary>
    public struct Quaternion
    {
        public double W;
        public double X;
        public double Y;
        public double Z;

        public static readonly Quaternion Identity = new Quaternion(1, 0, 0, 0);

        public Quaternion(double w, double x, double y, double z)
        {
            W = w;
            X = x;
            Y = y;
            Z = z;
        }
    }
}
