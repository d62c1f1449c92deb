// Stand-in: replaces Plane of the maker's zalleLixMath library, which no part holds. Written from its callers.
namespace zalleLixMath
{
    /// <summary>
    /// Plane A*x + B*y + C*z + D = 0. The default (all zero) plane stands for "no plane".
    /// </summary>
    public struct Plane
    {
        public double A;
        public double B;
        public double C;
        public double D;

        public Plane(double a, double b, double c, double d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public static bool operator ==(Plane p, Plane q) => p.A == q.A && p.B == q.B && p.C == q.C && p.D == q.D;

        public static bool operator !=(Plane p, Plane q) => !(p == q);

        public override bool Equals(object obj) => obj is Plane p && this == p;

        public override int GetHashCode() => A.GetHashCode() ^ B.GetHashCode() ^ C.GetHashCode() ^ D.GetHashCode();
    }
}
