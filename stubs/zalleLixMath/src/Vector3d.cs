// Stand-in: replaces Vector3d of the maker's zalleLixMath library, which no part holds. Written from its callers.
using System;

namespace zalleLixMath
{
    /// <summary>
    /// Three-component double vector. A struct with public fields, so callers can fill it through
    /// out parameters. <c>|</c> is the dot product, <c>^</c> multiplies per axis and <c>/</c>
    /// between vectors divides per axis.
    /// </summary>
    public struct Vector3d
    {
        public double X;
        public double Y;
        public double Z;

        public static readonly Vector3d Zero = new Vector3d();
        public static readonly Vector3d UnitY = new Vector3d(0, 1, 0);
        public static readonly Vector3d UnitZ = new Vector3d(0, 0, 1);

        public Vector3d(double value)
        {
            X = Y = Z = value;
        }

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Axis by index: 0 is X, 1 is Y, 2 is Z.
        /// </summary>
        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return X;
                    case 1: return Y;
                    case 2: return Z;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
            set
            {
                switch (index)
                {
                    case 0: X = value; break;
                    case 1: Y = value; break;
                    case 2: Z = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vector3d Abs() => new Vector3d(Math.Abs(X), Math.Abs(Y), Math.Abs(Z));

        public double Min() => Math.Min(X, Math.Min(Y, Z));

        public double Max() => Math.Max(X, Math.Max(Y, Z));

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);

        public static Vector3d operator *(Vector3d a, double k) => new Vector3d(a.X * k, a.Y * k, a.Z * k);

        public static Vector3d operator /(Vector3d a, double k) => new Vector3d(a.X / k, a.Y / k, a.Z / k);

        public static Vector3d operator /(Vector3d a, Vector3d b) => new Vector3d(a.X / b.X, a.Y / b.Y, a.Z / b.Z);

        /// <summary>
        /// Dot product.
        /// </summary>
        public static double operator |(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vector3d operator ^(Vector3d a, Vector3d b) => new Vector3d(a.X * b.X, a.Y * b.Y, a.Z * b.Z);

        /// <summary>
        /// True when every axis is at most <paramref name="k"/>.
        /// </summary>
        public static bool operator <=(Vector3d a, double k) => a.X <= k && a.Y <= k && a.Z <= k;

        /// <summary>
        /// True when every axis is at least <paramref name="k"/>.
        /// </summary>
        public static bool operator >=(Vector3d a, double k) => a.X >= k && a.Y >= k && a.Z >= k;

        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
