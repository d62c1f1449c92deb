/*
 * Maps depth-image pixels into color-image pixels, into camera space, and (through Registration)
 * turns a whole depth frame into one aligned with the color image, all from one OBCameraParams and
 * the two image sizes fixed at construction. Each color mapping reprojects a depth pixel to a 3D
 * point with the depth intrinsics, moves it into the color camera's frame with the rotation and
 * translation, and projects it with the color intrinsics. When IsMirror is nonzero, x is flipped
 * before reprojecting and flipped back afterwards. No field changes after construction.
 */
using System;
using zalleLixDepthSensorCalibration;

namespace cymeRo.Astra
{
    internal sealed class CoordinateMapper : IDepthToColorMapper
    {
        private readonly OBCameraParams cameraParams;

        private readonly int depthWidth;
        private readonly int depthHeight;

        private readonly int colorWidth;
        private readonly int colorHeight;

        /// <summary>
        /// The struct is copied into the field, so later changes to the caller's variable do not
        /// affect this mapper.
        /// </summary>
        public CoordinateMapper(in OBCameraParams cameraParams, int depthWidth, int depthHeight, int colorWidth, int colorHeight)
        {
            this.cameraParams = cameraParams;

            this.depthWidth = depthWidth;
            this.depthHeight = depthHeight;

            this.colorWidth = colorWidth;
            this.colorHeight = colorHeight;
        }

        public OBCameraParams CameraParams => cameraParams;

        public int DepthWidth => depthWidth;

        public int DepthHeight => depthHeight;

        public int ColorWidth => colorWidth;

        public int ColorHeight => colorHeight;

        public double DepthHorizontalFovDegrees => FocusToFovDegrees(cameraParams.DepthCameraFocusX, depthWidth);

        public double DepthVerticalFovDegrees => FocusToFovDegrees(cameraParams.DepthCameraFocusY, depthHeight);

        public double ColorHorizontalFovDegrees => FocusToFovDegrees(cameraParams.ColorCameraFocusX, colorWidth);

        public double ColorVerticalFovDegrees => FocusToFovDegrees(cameraParams.ColorCameraFocusY, colorHeight);

        /// <summary>
        /// Returns 2·atan(size / (2·focus)) in degrees; for example, focus 570 and width 640 give
        /// 2·atan(0.561) ≈ 2·29.3° ≈ 58.6°.
        /// </summary>
        private static double FocusToFovDegrees(float focus, int size)
        {
            return 360.0 * Math.Atan(size / (2.0 * focus)) / Math.PI;
        }

        /// <summary>
        /// Inverse pinhole projection: the pixel offset from the principal point is scaled by depth
        /// over focal length. For example, depthX 420, center 320, depth 1000 and focus 570 give x
        /// ≈ 175.4.
        /// </summary>
        private void ReprojectDepth(int depthX, int depthY, short depth, out float x, out float y, out float z)
        {
            x = (depthX - cameraParams.DepthCameraCenterX) * depth / cameraParams.DepthCameraFocusX;
            y = (depthY - cameraParams.DepthCameraCenterY) * depth / cameraParams.DepthCameraFocusY;
            z = depth;
        }

        /// <summary>
        /// A point with z near zero cannot be projected, so both outputs become NaN instead of
        /// dividing by zero.
        /// </summary>
        private void ProjectColor(float x, float y, float z, out float colorX, out float colorY)
        {
            if (Math.Abs(z) < float.Epsilon)
            {
                colorX = float.NaN;
                colorY = float.NaN;
                return;
            }

            x /= z;
            y /= z;

            colorX = cameraParams.ColorCameraCenterX + x * cameraParams.ColorCameraFocusX;
            colorY = cameraParams.ColorCameraCenterY + y * cameraParams.ColorCameraFocusY;
        }

        /// <summary>
        /// Applies the 3×3 rotation row by row, then adds the translation. With the default
        /// parameters the rotation is the identity, so this only shifts x by -25.
        /// </summary>
        private void TransformFromDepthToColorSpace(ref float x, ref float y, ref float z)
        {
            var xNew = cameraParams.RotationXX * x + cameraParams.RotationXY * y + cameraParams.RotationXZ * z + cameraParams.TranslationX;
            var yNew = cameraParams.RotationYX * x + cameraParams.RotationYY * y + cameraParams.RotationYZ * z + cameraParams.TranslationY;
            var zNew = cameraParams.RotationZX * x + cameraParams.RotationZY * y + cameraParams.RotationZZ * z + cameraParams.TranslationZ;

            x = xNew;
            y = yNew;
            z = zNew;
        }

        public void DepthToColor(int depthX, int depthY, short depth, out int colorX, out int colorY)
        {
            // Pixels with no valid depth are mapped as if they were at depth 6000, so every pixel
            // still gets a color position.
            if (depth <= 0)
                depth = 6000;

            // The flip happens in depth-image width before reprojecting and is undone in
            // color-image width after projecting, so the intrinsics always see unmirrored
            // coordinates.
            if (cameraParams.IsMirror != 0)
                depthX = depthWidth - depthX;

            ReprojectDepth(depthX, depthY, depth, out var x, out var y, out var z);

            TransformFromDepthToColorSpace(ref x, ref y, ref z);

            ProjectColor(x, y, z, out var projectedColorX, out var projectedColorY);

            if (cameraParams.IsMirror != 0)
                projectedColorX = colorWidth - projectedColorX;

            // Results are only rounded, not clamped, so they can fall outside the color image.
            colorX = (int)Math.Round(projectedColorX);
            colorY = (int)Math.Round(projectedColorY);
        }

        /// <summary>
        /// Always reports success, including for positions that land outside the color image.
        /// </summary>
        bool IDepthToColorMapper.Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY)
        {
            DepthToColor(depthX, depthY, depthInMm, out colorX, out colorY);
            return true;
        }

        public void DepthToCameraSpace(int depthX, int depthY, short depth, out float spaceX, out float spaceY, out float spaceZ)
        {
            // Unlike DepthToColor, a zero or negative depth yields the origin rather than a
            // substituted depth.
            if (depth <= 0)
            {
                spaceX = spaceY = spaceZ = 0.0f;
                return;
            }

            if (cameraParams.IsMirror != 0)
                depthX = depthWidth - depthX;

            ReprojectDepth(depthX, depthY, depth, out spaceX, out spaceY, out spaceZ);

            // The sign is flipped so that positive y points up, against the downward direction of
            // image rows.
            spaceY = -spaceY;

            if (cameraParams.IsMirror != 0)
                spaceX = -spaceX;
        }

        /// <summary>
        /// Both arrays are read row-major and must hold at least depthWidth × depthHeight values.
        /// The destination is a depth frame laid over the color image but kept at depth resolution.
        /// </summary>
        public void Registration(short[] source, short[] destination)
        {
            // Cells that no source pixel lands on stay 0, which later marks them as empty.
            Array.Clear(destination, 0, depthWidth * depthHeight);

            int srcOffset = 0;
            for (int depthY = 0; depthY < depthHeight; depthY++)
            {
                for (int depthX = 0; depthX < depthWidth; depthX++, srcOffset++)
                {
                    short depth = source[srcOffset];
                    if (depth <= 0)
                        continue;

                    int unmirroredX = cameraParams.IsMirror != 0 ? depthWidth - depthX : depthX;
                    ReprojectDepth(unmirroredX, depthY, depth, out var x, out var y, out var z);
                    
                    TransformFromDepthToColorSpace(ref x, ref y, ref z);

                    ProjectColor(x, y, z, out var projectedColorX, out var projectedColorY);

                    if (cameraParams.IsMirror != 0)
                        projectedColorX = colorWidth - projectedColorX;

                    // The color position is scaled back to depth resolution; for example, color
                    // width 1280 and depth width 640 turn colorX 800 into regX 400.
                    int regX = (int)Math.Round(projectedColorX * depthWidth / colorWidth); 
                    int regY = (int)Math.Round(projectedColorY * depthHeight / colorHeight);
                    if (regX < 0 || regX >= depthWidth || regY < 0 || regY >= depthHeight)
                        continue;

                    int dstOffset = regY * depthWidth + regX;
                    short depthAlready = destination[dstOffset];
                    // When several depth pixels land on the same cell, the smallest positive depth
                    // is kept, so nearer surfaces hide farther ones.
                    if (depthAlready == 0 || depth < depthAlready)
                        destination[dstOffset] = depth;
                }
            }
        }
    }
}
