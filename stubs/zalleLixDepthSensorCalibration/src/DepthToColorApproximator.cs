// Stand-in: replaces DepthToColorApproximator of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from its callers.
using System;
using System.Collections.Generic;
using zalleLixMath;

namespace zalleLixDepthSensorCalibration
{
    /// <summary>
    /// Fits a <see cref="DepthToColorApproximation"/> to a sensor's own depth-to-colour mapping by
    /// least squares over a grid of depth pixels taken at several depths.
    /// </summary>
    public sealed class DepthToColorApproximator
    {
        private readonly SensorCameraInfo depthCamera;
        private readonly SensorCameraInfo colorCamera;
        private readonly IDepthToColorMapper mapper;

        public DepthToColorApproximator(in SensorCameraInfo depthCamera, in SensorCameraInfo colorCamera, IDepthToColorMapper mapper)
        {
            this.depthCamera = depthCamera;
            this.colorCamera = colorCamera;
            this.mapper = mapper;
        }

        /// <summary>
        /// Samples the mapper and fits the approximation. Points the mapper refuses or maps outside
        /// the colour image are left out.
        /// </summary>
        /// <param name="depthInMillimeters">Central sampled depth.</param>
        /// <param name="stepInMillimeters">Step between sampled depths.</param>
        /// <param name="boundsInMillimeters">Sampled depths reach this far on both sides of the central one; depths of zero or less are skipped.</param>
        /// <param name="neighborColumns">Distance in pixels between sampled columns, and between sampled rows, of the depth image.</param>
        /// <param name="offsetX">Columns left out at the left and right border.</param>
        /// <param name="offsetY">Rows left out at the top and bottom border.</param>
        /// <exception cref="InvalidOperationException">Too few points could be mapped to fit.</exception>
        public IDepthToColorApproximation Approximate(int depthInMillimeters, int stepInMillimeters, int boundsInMillimeters, int neighborColumns, int offsetX, int offsetY)
        {
            var horizontalRows = new List<double[]>();
            var verticalRows = new List<double[]>();
            var colorXs = new List<double>();
            var colorYs = new List<double>();

            for (var depth = depthInMillimeters - boundsInMillimeters / stepInMillimeters * stepInMillimeters; depth <= depthInMillimeters + boundsInMillimeters; depth += stepInMillimeters)
            {
                if (depth <= 0 || depth > short.MaxValue)
                    continue;
                for (var y = offsetY; y < depthCamera.Height - offsetY; y += neighborColumns)
                    for (var x = offsetX; x < depthCamera.Width - offsetX; x += neighborColumns)
                    {
                        if (!mapper.Map(x, y, (short)depth, out var colorX, out var colorY))
                            continue;
                        if (colorX < 0 || colorY < 0 || colorX >= colorCamera.Width || colorY >= colorCamera.Height)
                            continue;
                        horizontalRows.Add(new[] { 1.0, x, y, 1.0 / depth });
                        verticalRows.Add(new[] { 1.0, x, y });
                        colorXs.Add(colorX);
                        colorYs.Add(colorY);
                    }
            }

            var h = new double[4];
            var v = new double[3];
            if (!NumericMethods.FitLinear(horizontalRows.ToArray(), colorXs.ToArray(), h)
                || !NumericMethods.FitLinear(verticalRows.ToArray(), colorYs.ToArray(), v))
                throw new InvalidOperationException($"Depth-to-color approximation failed: {colorXs.Count} points mapped.");

            return new DepthToColorApproximation
            {
                HorizontalOffset = h[0],
                HorizontalXCoefficient = h[1],
                HorizontalYCoefficient = h[2],
                DepthCoefficient = h[3],
                VerticalOffset = v[0],
                VerticalXCoefficient = v[1],
                VerticalYCoefficient = v[2]
            };
        }
    }
}
