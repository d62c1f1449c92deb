// Stand-in: replaces IDepthToCameraSpaceTable and DepthToCameraSpaceTable of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from their callers.
using System;
using zalleLixMath;

namespace zalleLixDepthSensorCalibration
{
    /// <summary>
    /// Per depth pixel, row by row, the camera-space X and Y of the point at depth 1 (X to the
    /// right, Y up): a point at depth z lies at (X * z, Y * z, z).
    /// </summary>
    public interface IDepthToCameraSpaceTable
    {
        int Width { get; }
        int Height { get; }
        Vector2d[] AsArray { get; }
    }

    public sealed class DepthToCameraSpaceTable : IDepthToCameraSpaceTable
    {
        /// <param name="data">Width * Height entries, row by row; kept, not copied.</param>
        public DepthToCameraSpaceTable(int width, int height, Vector2d[] data)
        {
            Width = width;
            Height = height;
            AsArray = data;
        }

        /// <summary>
        /// The table of an ideal pinhole camera whose image spans the given fields of view, edge to
        /// edge; pixel centres are sampled.
        /// </summary>
        public DepthToCameraSpaceTable(int width, int height, double horizontalFovInDegrees, double verticalFovInDegrees)
            : this(width, height, new Vector2d[width * height])
        {
            var tanX = Math.Tan(horizontalFovInDegrees * Math.PI / 360);
            var tanY = Math.Tan(verticalFovInDegrees * Math.PI / 360);
            var i = 0;
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    AsArray[i++] = new Vector2d((2.0 * (x + 0.5) / width - 1) * tanX, (1 - 2.0 * (y + 0.5) / height) * tanY);
        }

        public int Width { get; }

        public int Height { get; }

        public Vector2d[] AsArray { get; }
    }
}
