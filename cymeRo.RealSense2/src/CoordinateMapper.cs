/*
 * Maps depth image pixels to 3D points in depth camera space, and on to pixel positions in the
 * color image, using RealSense intrinsics and depth-to-color extrinsics read once in the
 * constructor. DepthToColor chains three steps: deprojection with depth intrinsics, rotation plus
 * translation into color camera space, and projection with color intrinsics. Depths given in
 * millimetres are converted to metres first, because all the math works in metres.
 */
using System;
using zalleLixMath;
using cymeRo.Base.VideoSource;
using Intel.RealSense;

namespace cymeRo.RealSense2
{
    internal class CoordinateMapper
    {
        private readonly Intrinsics depthIntrinsics;
        private readonly bool hasColor;
        private readonly Intrinsics colorIntrinsics;
        private readonly Extrinsics extrinsicsDepthToColor;
        private readonly Vector3d extrinsicsRotationColumn1;
        private readonly Vector3d extrinsicsRotationColumn2;
        private readonly Vector3d extrinsicsRotationColumn3;
        private readonly Vector3d extrinsicsTranslation;

        public CoordinateMapper(VideoStreamProfile depthProfile, VideoStreamProfile colorProfile = null)
        {
            depthIntrinsics = depthProfile.GetIntrinsics();
            // Depth must use the inverse Brown-Conrady model or a model that is treated as
            // distortion-free. Deprojection does not handle these two models, so they are rejected
            // here.
            if (depthIntrinsics.model == Distortion.ModifiedBrownConrady || depthIntrinsics.model == Distortion.Ftheta)
            {
                throw new NotSupportedException($"Distortion model {depthIntrinsics.model} for depth is not supported.");
            }

            if (colorProfile != null)
            {
                hasColor = true;

                colorIntrinsics = colorProfile.GetIntrinsics();
                extrinsicsDepthToColor = depthProfile.GetExtrinsicsTo(colorProfile);

                // Each vector gathers three rotation elements: 0, 3, 6, then 1, 4, 7, then 2, 5,
                // 8. DepthToColorInCameraSpace combines each vector with the point to produce one
                // output coordinate.
                extrinsicsRotationColumn1 = new Vector3d(
                    extrinsicsDepthToColor.rotation[0],
                    extrinsicsDepthToColor.rotation[3],
                    extrinsicsDepthToColor.rotation[6]);

                extrinsicsRotationColumn2 = new Vector3d(
                    extrinsicsDepthToColor.rotation[1],
                    extrinsicsDepthToColor.rotation[4],
                    extrinsicsDepthToColor.rotation[7]);

                extrinsicsRotationColumn3 = new Vector3d(
                    extrinsicsDepthToColor.rotation[2],
                    extrinsicsDepthToColor.rotation[5],
                    extrinsicsDepthToColor.rotation[8]);

                extrinsicsTranslation = new Vector3d(
                    extrinsicsDepthToColor.translation[0],
                    extrinsicsDepthToColor.translation[1],
                    extrinsicsDepthToColor.translation[2]);
            }
        }

        public VideoResolution DepthResolution => new VideoResolution(depthIntrinsics.width, depthIntrinsics.height);

        /// <summary>
        /// Null when no color profile was supplied.
        /// </summary>
        public VideoResolution? ColorResolution => hasColor ? new VideoResolution(colorIntrinsics.width, colorIntrinsics.height) : default(VideoResolution?);

        public Vector3d DepthToCameraSpace(int x, int y, ushort depthMillimeters)
        {
            // For example, 1500 mm becomes 1.5 m.
            return DepthToCameraSpace(x, y, 0.001 * depthMillimeters);
        }

        public Vector3d DepthToCameraSpace(int x, int y, double depthMeters)
        {
            return DeprojectDepth(x, y, depthMeters);
        }

        public Vector2d DepthToColor(int x, int y, ushort depthMillimeters)
        {
            return DepthToColor(x, y, 0.001 * depthMillimeters);
        }

        public Vector2d DepthToColor(int x, int y, double depthMeters)
        {
            // Every color mapping needs the color intrinsics and extrinsics, which exist only if a
            // color profile was given.
            if (!hasColor)
            {
                throw new InvalidOperationException("Color stream was not specified when creating this instance.");
            }

            var depthPoint = DeprojectDepth(x, y, depthMeters);
            var colorPoint = DepthToColorInCameraSpace(depthPoint);

            return ProjectColor(colorPoint);
        }

        private Vector3d DeprojectDepth(int pixelX, int pixelY, double depthMeters)
        {
            // Normalizes the pixel to the image plane. For example, pixel x 420 with ppx 320 and
            // fx 400 gives 0.25.
            var x = (pixelX - depthIntrinsics.ppx) / depthIntrinsics.fx;
            var y = (pixelY - depthIntrinsics.ppy) / depthIntrinsics.fy;

            if (depthIntrinsics.model == Distortion.InverseBrownConrady)
            {
                var r2 = (x * x) + (y * y);
                // Removes lens distortion with a radial factor built from coefficients 0, 1 and 4,
                // plus tangential terms from coefficients 2 and 3.
                var f = 1f + (depthIntrinsics.coeffs[0] * r2) + (depthIntrinsics.coeffs[1] * r2 * r2) + (depthIntrinsics.coeffs[4] * r2 * r2 * r2);

                var ux = (x * f) + (2f * depthIntrinsics.coeffs[2] * x * y) + (depthIntrinsics.coeffs[3] * (r2 + (2f * x * x)));
                var uy = (y * f) + (2f * depthIntrinsics.coeffs[3] * x * y) + (depthIntrinsics.coeffs[2] * (r2 + (2f * y * y)));

                x = ux;
                y = uy;
            }

            // Scales the normalized ray by the depth, so Z equals the depth. For example, x of
            // 0.25 at 2 m gives X of 0.5 m.
            return new Vector3d(depthMeters * x, depthMeters * y, depthMeters);
        }

        private Vector3d DepthToColorInCameraSpace(Vector3d depthPoint)
        {
            return new Vector3d(
                extrinsicsRotationColumn1 | depthPoint,
                extrinsicsRotationColumn2 | depthPoint,
                extrinsicsRotationColumn3 | depthPoint) + extrinsicsTranslation;
        }

        private Vector2d ProjectColor(Vector3d colorPoint)
        {
            // Perspective divide. A Z of zero gives infinity or NaN rather than an exception.
            var x = colorPoint.X / colorPoint.Z;
            var y = colorPoint.Y / colorPoint.Z;

            if (colorIntrinsics.model == Distortion.ModifiedBrownConrady)
            {
                var r2 = (x * x) + (y * y);
                // The radial factor scales x and y first. The tangential terms then use the scaled
                // x and y but the unscaled r2.
                var f = 1d + (colorIntrinsics.coeffs[0] * r2) + (colorIntrinsics.coeffs[1] * r2 * r2) + (colorIntrinsics.coeffs[4] * r2 * r2 * r2);
                x *= f;
                y *= f;

                var ux = x + (2f * colorIntrinsics.coeffs[2] * x * y) + (colorIntrinsics.coeffs[3] * (r2 + (2d * x * x)));
                var uy = y + (2f * colorIntrinsics.coeffs[3] * x * y) + (colorIntrinsics.coeffs[2] * (r2 + (2d * y * y)));

                x = ux;
                y = uy;
            }

            if (colorIntrinsics.model == Distortion.Ftheta)
            {
                var r = Math.Sqrt((x * x) + (y * y));
                // The F-theta model replaces the radius r with ru and scales both coordinates by
                // ru over r.
                var ru = 1d / colorIntrinsics.coeffs[0] * Math.Atan(2d * r * Math.Tan(colorIntrinsics.coeffs[0] / 2d));
                x *= ru / r;
                y *= ru / r;
            }

            // Scales by the focal lengths and adds the principal point to give color pixel
            // coordinates.
            return new Vector2d((x * colorIntrinsics.fx) + colorIntrinsics.ppx, (y * colorIntrinsics.fy) + colorIntrinsics.ppy);
        }
    }
}
