// Stand-in: replaces Point3d of the maker's zalleLixMath library, which no part holds. Written from its callers.
using System;

namespace zalleLixMath
{
    /// <summary>
    /// Three integer components, as raw sensor readings come. Sums and differences are
    /// <see cref="Vector3d"/>, and a point converts to a vector wherever one is expected.
    /// </summary>
    public struct Point3d
    {
        public int X;
        public int Y;
        public int Z;

        public static readonly Point3d Zero = new Point3d();

        public Point3d(int value)
        {
            X = Y = Z = value;
        }

        public Point3d(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Axis by index: 0 is X, 1 is Y, 2 is Z.
        /// </summary>
        public int this[int index]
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

        public static implicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);

        /// <summary>
        /// Computed in double, so extreme components such as int.MinValue and int.MaxValue do not
        /// overflow.
        /// </summary>
        public static Vector3d operator +(Point3d a, Point3d b) => (Vector3d)a + b;

        public static Vector3d operator -(Point3d a, Point3d b) => (Vector3d)a - b;

        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

        public static bool operator !=(Point3d a, Point3d b) => !(a == b);

        public override bool Equals(object obj) => obj is Point3d p && this == p;

        public override int GetHashCode() => X ^ (Y << 10) ^ (Z << 20);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
