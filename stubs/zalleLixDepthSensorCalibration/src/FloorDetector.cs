// Stand-in: replaces FloorDetector of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from its caller (cymeRo FloorPlaneDetector).
using System;
using System.Collections.Generic;
using System.Linq;
using zalleLixMath;

namespace zalleLixDepthSensorCalibration
{
    public static class FloorDetector
    {
        /// <summary>
        /// Largest distance, in metres, of a floor point from the floor plane.
        /// </summary>
        private const double Tolerance = 0.03;

        /// <summary>
        /// Finds the floor in a depth image (millimetres, row by row, zero for no depth) with the
        /// table of the same size: the plane, facing up (normal's Y at least 0.7) and below the
        /// camera, that most points of a sparse grid lie on (random sample consensus with a fixed
        /// seed), refined by least squares on those points. The plane is in camera space, in
        /// metres, with a unit normal pointing up, so D is the camera's height above the floor.
        /// </summary>
        /// <param name="numberOfPixelFloorCandidates">Pixels of the whole image that lie on the plane.</param>
        /// <returns>The floor, or the all-zero plane when none is found.</returns>
        public static Plane DetectFloor(ushort[] depth, IDepthToCameraSpaceTable table, out int numberOfPixelFloorCandidates)
        {
            var points = new List<Vector3d>();
            for (var y = 0; y < table.Height; y += 4)
                for (var x = 0; x < table.Width; x += 4)
                    if (depth[y * table.Width + x] != 0)
                        points.Add(ToCameraSpace(depth, table, y * table.Width + x));

            numberOfPixelFloorCandidates = 0;
            var best = new Plane();
            var bestCount = 0;
            var random = new Random(0);
            for (var i = 0; i < 300 && points.Count >= 3; i++)
            {
                var a = points[random.Next(points.Count)];
                var b = points[random.Next(points.Count)];
                var c = points[random.Next(points.Count)];
                var u = b - a;
                var v = c - a;
                var normal = new Vector3d(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
                var length = normal.Length;
                if (length < 1e-9)
                    continue;
                normal = normal / (normal.Y < 0 ? -length : length);
                var plane = new Plane(normal.X, normal.Y, normal.Z, -(normal | a));
                if (normal.Y < 0.7 || plane.D <= 0)
                    continue;
                var count = points.Count(p => IsOn(plane, p));
                if (count > bestCount)
                {
                    bestCount = count;
                    best = plane;
                }
            }
            if (bestCount == 0)
                return best;

            // Least squares y = k0 * x + k1 * z + k2 over the consensus points.
            var onPlane = points.Where(p => IsOn(best, p)).ToArray();
            var k = new double[3];
            if (NumericMethods.FitLinear(onPlane.Select(p => new[] { p.X, p.Z, 1 }).ToArray(), onPlane.Select(p => p.Y).ToArray(), k))
            {
                var norm = Math.Sqrt(k[0] * k[0] + 1 + k[1] * k[1]);
                best = new Plane(-k[0] / norm, 1 / norm, -k[1] / norm, -k[2] / norm);
            }

            for (var i = 0; i < depth.Length; i++)
                if (depth[i] != 0 && IsOn(best, ToCameraSpace(depth, table, i)))
                    numberOfPixelFloorCandidates++;
            return best;
        }

        private static Vector3d ToCameraSpace(ushort[] depth, IDepthToCameraSpaceTable table, int index)
        {
            var z = depth[index] / 1000.0;
            var xy = table.AsArray[index];
            return new Vector3d(xy.X * z, xy.Y * z, z);
        }

        private static bool IsOn(Plane plane, Vector3d p) => Math.Abs(plane.A * p.X + plane.B * p.Y + plane.C * p.Z + plane.D) < Tolerance;
    }
}
