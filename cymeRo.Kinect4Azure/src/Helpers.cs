/*
 * Builds Azure Kinect device settings from a video mode and the wired-sync state, and derives
 * calibration products from a Calibration. GetDepthToCameraSpaceTable unprojects a constant-depth
 * image into a per-pixel table of normalized camera-space directions.
 * GetActualFovsFromDepthToCameraSpaceTable reads field-of-view angles back from that table.
 * GetDepthToColorApproximation fits an approximation over DepthToColorMapper samples and stores
 * the raw Calibration bytes beside it.
 */
using System;
using System.Linq;
using zalleLixDepthSensorCalibration;
using zalleLixMath;
using cymeRo.Base.VideoSource;
using K4AdotNet.Sensor;
using Calibration = K4AdotNet.Sensor.Calibration;

namespace cymeRo.Kinect4Azure;

internal static class Helpers
{
    /// <summary>
    /// Starts from DisableAll and sets every field this code relies on, so any field left unset
    /// keeps its disabled default.
    /// </summary>
    public static DeviceConfiguration GetDeviceConfiguration(
        VideoMode mode, bool isSyncInConnected, bool isSyncOutConnected)
    {
        var cfg = DeviceConfiguration.DisableAll;
        cfg.CameraFps = mode.ToFrameRate();
        cfg.DepthMode = mode.ToDepthMode();
        cfg.ColorResolution = mode.ToColorResolution();
        cfg.ColorFormat = ImageFormat.ColorMjpg;
        cfg.SynchronizedImagesOnly = false;
        // A connected sync-in cable takes priority: with both cables connected the device becomes
        // Subordinate, not Master.
        cfg.WiredSyncMode = isSyncInConnected ? WiredSyncMode.Subordinate :
            isSyncOutConnected ? WiredSyncMode.Master : WiredSyncMode.Standalone;
        if (cfg.WiredSyncMode == WiredSyncMode.Subordinate)
        {
            // Based on original C++ code by Microsoft, to have 100% repeatable synchronization.
            // Slight hacking here: MIN_DELAY_BETWEEN_MASTER_AND_SUBORDINATE has been 160 for long enough.
            cfg.SubordinateDelayOffMaster = 160;
        }

        // Master and Subordinate both force the color camera on and require paired depth and color
        // images; Standalone keeps the mode's color resolution and allows unpaired images.
        if (cfg.WiredSyncMode is not WiredSyncMode.Standalone)
        {
            if (cfg.ColorResolution == ColorResolution.Off)
            {
                // Based on original C++ code by Microsoft.
                cfg.ColorResolution = DepthModes.IsWideView(cfg.DepthMode) ? ColorResolution.R720p : ColorResolution.R720p;
            }
            cfg.SynchronizedImagesOnly = true;
        }
        return cfg;
    }

    public static DepthToCameraSpaceTable GetDepthToCameraSpaceTable(ref Calibration calibration)
    {
        var colorResolution = new VideoResolution(calibration.DepthCameraCalibration.ResolutionWidth,
            calibration.DepthCameraCalibration.ResolutionHeight);

        // We can fill depth buffer with any data except 0 filling with 1000 here:
        var dummyDepth = new short[colorResolution.TotalPixels];
        // Every pixel gets the same depth, so the later division by Z only normalizes each ray and
        // the chosen depth value itself cancels out.
        for (var i = 0; i < dummyDepth.Length; ++i)
            dummyDepth[i] = 1000; // Must be >1 to avoid exception on Z (depthImageRow[2]) calculation
        // We'll get point cloud of points in 3D space (of depth camera)
        // XYZ values (SDK representation) are three shorts per point:
        var pointCloud = new short[colorResolution.TotalPixels * 3];
        // The transformation and both images are disposed before the table is built; only the
        // copied pointCloud array is used afterwards.
        using (var transformation = calibration.CreateTransformation())
        {
            using (var depthImage = new Image(ImageFormat.Depth16, colorResolution.Width, colorResolution.Height))
            {
                depthImage.FillFrom(dummyDepth);

                const int xyzChannels = 3;
                // Each point-cloud row holds three 16-bit values per pixel, so a 640-pixel row
                // takes 640 * 2 * 3 = 3840 bytes.
                var pclStrideBytes = colorResolution.Width * sizeof(short) * xyzChannels;
                using (var pointCloudImage = new Image(
                           ImageFormat.Custom, colorResolution.Width, colorResolution.Height, pclStrideBytes))
                {
                    // Produces X, Y, Z in depth-camera space for each pixel; pixels that cannot be
                    // unprojected come back with Z below 1 and are handled below.
                    transformation.DepthImageToPointCloud(
                        depthImage, CalibrationGeometry.Depth, pointCloudImage);
                    pointCloudImage.CopyTo(pointCloud);
                }
            }
        }

        // Row-major layout: the entry for pixel (x, y) is at y * Width + x, matching the order of
        // the point cloud.
        var depthToCameraSpace = new Vector2d[colorResolution.TotalPixels];
        var srcIndex = 0;
        var dstIndex = 0;
        for (int y = 0; y < colorResolution.Height; ++y)
        {
            for (int x = 0; x < colorResolution.Width; ++x)
            {
                var vX = pointCloud[srcIndex++];
                var vY = pointCloud[srcIndex++];
                var vZ = pointCloud[srcIndex++];
                // Dividing by Z projects the ray onto the plane Z = 1, so each component is a
                // tangent; Y is negated, so image rows going down give decreasing Y. For example X
                // = 500 and Z = 1000 gives 0.5.
                depthToCameraSpace[dstIndex++] = (vZ >= 1) ? new Vector2d(vX / (double)vZ, -vY / (double)vZ) : new Vector2d(double.NaN, double.NaN);
            }
        }

        // At most two patch passes run, and only while some entry is still NaN, so NaNs can remain
        // in the returned table.
        for (var j = 0; j < 2 && depthToCameraSpace.Any(v => IsNaN(v)); ++j)
        {
            // Legacy fix to be compatible with old videos:
            PatchNaNValuesInDepthToCameraSpaceTableToBeCompatibleWithOldVersionsOfStudio(
                depthToCameraSpace, colorResolution);
        }

        return new DepthToCameraSpaceTable(colorResolution.Width, colorResolution.Height, depthToCameraSpace);
    }

    /// <summary>
    /// Fills NaN entries by copying the nearest already-visited neighbour, working outward from the
    /// centre: first along each row, then along each column from the centre row.
    /// </summary>
    private static void PatchNaNValuesInDepthToCameraSpaceTableToBeCompatibleWithOldVersionsOfStudio(
        Vector2d[] table, VideoResolution resolution)
    {
        var centerX = resolution.Width / 2;
        var centerY = resolution.Height / 2;
        for (var currLineY = 0; currLineY < resolution.Height; ++currLineY)
        {
            // Rightward scan from the centre column copies the left neighbour, so a valid value
            // spreads to the right edge.
            var i = currLineY * resolution.Width + centerX;
            for (var x = centerX; x < resolution.Width; ++x)
            {
                if (IsNaN(table[i]))
                    table[i] = table[i-1];
                ++i;
            }
            i = currLineY * resolution.Width + centerX;
            // Leftward scan copies the right neighbour and stops at column 0, so it never reads
            // before the row start.
            for (var x = centerX; x >= 0; --x)
            {
                if (IsNaN(table[i]))
                    table[i] = table[i+1];
                --i;
            }
        }

        // Same propagation vertically, one row stride apart, so entries that were NaN in whole row
        // segments can take values from rows nearer the centre.
        for (var currColumnX = 0; currColumnX < resolution.Width; ++currColumnX)
        {
            var i = centerY * resolution.Width + currColumnX;
            for (var y = centerY; y < resolution.Height; ++y)
            {
                if (IsNaN(table[i]))
                    table[i] = table[i-resolution.Width];
                i += resolution.Width;
            }
            i = centerY * resolution.Width + currColumnX;
            for (var y = centerY; y >= 0; --y)
            {
                if (IsNaN(table[i]))
                    table[i] = table[i+resolution.Width];
                i -= resolution.Width;
            }
        }
    }

    private static bool IsNaN(Vector2d v) => double.IsNaN(v.X) || double.IsNaN(v.Y);

    /// <summary>
    /// Measures the largest absolute tangent near the left and right edges and near the top and
    /// bottom edges, then widens the smaller one to the stream's aspect ratio. Example with
    /// 640x576, greatestX 1.0 and greatestY 0.8: 0.8 * 640 / 576 ≈ 0.889 is below 1.0, so greatestY
    /// becomes 1.0 * 576 / 640 = 0.9, giving 90° horizontal and about 84° vertical.
    /// </summary>
    public static void GetActualFovsFromDepthToCameraSpaceTable(
        DepthToCameraSpaceTable depthToCameraSpaceTable,
        out double horizontalFovDegrees, out double verticalFovDegrees)
    {
        var table = depthToCameraSpaceTable.AsArray;
        var resolution = new VideoResolution(depthToCameraSpaceTable.Width, depthToCameraSpaceTable.Height);
        // Only X is sampled for the horizontal angle and only Y for the vertical one; the eventual
        // FOV is symmetric, from the larger side.
        var greatestX = GetGreatestCoordinate(CoordinatesForHorizontalFov(table, resolution));
        var greatestY = GetGreatestCoordinate(CoordinatesForVerticalFov(table, resolution));
        // In fact, depth FOV is usually somewhat mismatched to our horz-vs-vert aspect ratio of depth stream,
        //  it is either "too vertical" or "too horizontal".
        // We prefer horizontal FOV over vertical one, so avoid extreme dimensions for FOV triangle.
        // Actually, greater coordinates are the greater FOVs because Z is fixed to +1.
        if (greatestX > (greatestY * resolution.Width / resolution.Height))
            greatestY = greatestX * resolution.Height / resolution.Width;
        else
            greatestX = greatestY * resolution.Width / resolution.Height;
        // 2 * atan(tan) because each greatest coordinate is the half-angle tangent at Z = 1.
        horizontalFovDegrees = TanToFovDegrees(greatestX);
        verticalFovDegrees = TanToFovDegrees(greatestY);
    }

    /// <summary>
    /// Yields X values from the middle fifth of rows, in bands of columns at each side, skipping
    /// the two outermost columns; for width 640 and height 576 these are rows 230–344, columns
    /// 2–127 and 512–637.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<double> CoordinatesForHorizontalFov(
        Vector2d[] tableAsArray, VideoResolution resolution)
    {
        // Choose the horizontal piece of table:
        var fromY = resolution.Height * 2 / 5;
        var toY = resolution.Height * 3 / 5;
        // Select the points that are closest to either left side point on the horizontal line, or the right side:
        var fromX = 2;
        var toX = resolution.Width * 1 / 5;
        for (var y = fromY; y < toY; ++y)
        {
            // Scan the horizontal line from left side point, till the center:
            var i = y * resolution.Width + fromX;
            for (var x = fromX; x < toX; ++x)
                yield return tableAsArray[i++].X;
        }
        fromX = resolution.Width - toX;
        toX = resolution.Width - 2;
        for (var y = fromY; y < toY; ++y)
        {
            // Scan the horizontal line from right side point, till the center:
            var i = y * resolution.Width + fromX;
            for (var x = fromX; x < toX; ++x)
                yield return tableAsArray[i++].X;
        }
    }

    /// <summary>
    /// Mirror of the horizontal selection: Y values from the middle fifth of columns, in bands of
    /// rows near the top and bottom, skipping the two outermost rows.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<double> CoordinatesForVerticalFov(
        Vector2d[] tableAsArray, VideoResolution resolution)
    {
        // Choose the vertical piece of table:
        var fromX = resolution.Width * 2 / 5;
        var toX = resolution.Width * 3 / 5;
        // Select the points that are closest to either top side point on the vertical line, or the bottom side:
        var fromY = 2;
        var toY = resolution.Height * 1 / 5;
        for (var y = fromY; y < toY; ++y)
        {
            // Scan the vertical line from top side point, till the center:
            var i = y * resolution.Width + fromX;
            for (var x = fromX; x < toX; ++x)
                yield return tableAsArray[i++].Y;
        }
        fromY = resolution.Height - toY;
        toY = resolution.Height - 2;
        for (var y = fromY; y < toY; ++y)
        {
            // Scan the vertical line from bottom side point, till the center:
            var i = y * resolution.Width + fromX;
            for (var x = fromX; x < toX; ++x)
                yield return tableAsArray[i++].Y;
        }
    }

    private static double GetGreatestCoordinate(System.Collections.Generic.IEnumerable<double> coordinates)
    {
        // NaN and infinite entries, including NaNs left after patching, are ignored; the sequence
        // is enumerated twice, once for Min and once for Max.
        var validCoordinates = coordinates.Where(c => !double.IsNaN(c) && !double.IsInfinity(c));
        return Math.Max(Math.Abs(validCoordinates.Min()), Math.Abs(validCoordinates.Max()));
    }

    private static double TanToFovDegrees(double tan) => 2 * Math.Atan(tan) * 180 / Math.PI;

    /// <summary>
    /// Rejects an invalid calibration before any sampling; the fitted approximation is produced by
    /// the library approximator from the mapper defined below.
    /// </summary>
    public static IDepthToColorApproximation GetDepthToColorApproximation(ref Calibration calibration)
    {
        if (!calibration.IsValid)
            throw new ArgumentException();
        var depthCamInfo = new SensorCameraInfo(
            calibration.DepthCameraCalibration.ResolutionWidth,
            calibration.DepthCameraCalibration.ResolutionHeight);
        var colorCamInfo = new SensorCameraInfo(
            calibration.ColorCameraCalibration.ResolutionWidth,
            calibration.ColorCameraCalibration.ResolutionHeight);
        var approximation = new DepthToColorApproximation(new DepthToColorApproximator(depthCamInfo, colorCamInfo,
            new DepthToColorMapper(ref calibration))
            .Approximate(1800, 500, 3000, 20, 5, 5));
        approximation.SpecCalibrationDataKind = SpecCalibrationDataKind.K4AdotNetCalibration;
        // The calibration struct is copied byte-for-byte into a pinned managed array so it can be
        // stored beside the approximation; the handle is freed even if the copy throws.
        var bytesCount = System.Runtime.InteropServices.Marshal.SizeOf(calibration);
        approximation.SpecCalibrationData = new byte[bytesCount];
        var gch = System.Runtime.InteropServices.GCHandle.Alloc(approximation.SpecCalibrationData,
            System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            System.Runtime.InteropServices.Marshal.StructureToPtr(calibration, gch.AddrOfPinnedObject(), false);
        }
        finally
        {
            gch.Free();
        }
        return approximation;
    }

    /// <summary>
    /// Answers depth-to-color point queries for the approximator, but only inside the central third
    /// of the depth image in each direction.
    /// </summary>
    private sealed class DepthToColorMapper : IDepthToColorMapper
    {
        private readonly Calibration calibration;
        private readonly int startX;
        private readonly int endX;
        private readonly int startY;
        private readonly int endY;

        public DepthToColorMapper(ref Calibration calibration)
        {
            this.calibration = calibration;
            // For width 640 this gives startX 213 and endX 426, so columns 213–425 are mapped.
            startX = calibration.DepthCameraCalibration.ResolutionWidth / 3;
            endX = calibration.DepthCameraCalibration.ResolutionWidth * 2 / 3;
            startY = calibration.DepthCameraCalibration.ResolutionHeight / 3;
            endY = calibration.DepthCameraCalibration.ResolutionHeight * 2 / 3;
        }

        public bool Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY)
        {
            // Points outside the central window, and points the SDK cannot convert, return false
            // with both outputs set to int.MinValue.
            if (depthX >= this.startX && depthX < this.endX && depthY >= this.startY && depthY < this.endY)
            {
                var colorPoint = calibration.Convert2DTo2D(new K4AdotNet.Float2(depthX, depthY), depthInMm,
                    CalibrationGeometry.Depth, CalibrationGeometry.Color);
                if (colorPoint.HasValue)
                {
                    // The sub-pixel color coordinate is rounded to the nearest integer pixel.
                    colorX = (int)Math.Round(colorPoint.Value.X);
                    colorY = (int)Math.Round(colorPoint.Value.Y);
                    return true;
                }
            }
            colorX = colorY = int.MinValue;
            return false;
        }
    }
}
