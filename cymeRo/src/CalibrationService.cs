/*
 * Calibrates camera intrinsics from detected checkerboard grid views by passing a
 * bundle-adjustment problem to a solver: one shared set of intrinsics, one position per view and
 * each grid corner as a ground control point on the z = 0 plane. After every solve it logs the
 * calibrated parameters and per-view residual statistics, and writes residual-adjusted corners
 * into each view's transformed points. Calibrate then uses those transformed points to mask
 * outliers and, when any view gained a mask, solves again without them. The settings decide which
 * intrinsic parameters the solver may change.
 */
using zalleLixDepthSensorCalibration;
using cytaRia;
using raltaTra;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// Performs geometric camera calibration based on detected checkerboard reference grids.
/// </summary>
internal sealed class CalibrationService
{
    /// <summary>
    /// The parameterless constructor keeps these default options.
    /// </summary>
    private readonly RecorderOptions settings = new RecorderOptions();

    public CalibrationService()
    {

    }

    public CalibrationService(RecorderOptions settings)
    {
        // A null settings object is rejected instead of falling back to the defaults.
        if (settings == null)
            throw new ArgumentNullException(EncryptedResourceLoader.GetString(382311227));
        this.settings = settings;
    }

    /// <summary>
    /// A single static writer is shared by all instances; both reports go through its Information
    /// level.
    /// </summary>
    private static readonly TraceWriter LogWriter = new TraceWriter(EncryptedResourceLoader.GetString(382311216));

    public RecorderOptions GetSettings() { return this.settings; }

    public CameraIntrinsics2 Calibrate(ImageGrid[] views, out CameraIntrinsics stats)
    {
        // The first solve must run before outlier detection, because it fills the transformed
        // points that detection reads. The second solve skips the newly masked corners, and its
        // result and stats replace the first. Only one more round is done, so outliers in the
        // second solve are not checked.
        CameraIntrinsics2 result = this.ProcessMultiple(views, out stats);
        if (this.DetectImpossibleFrames(views))
            result = this.ProcessMultiple(views, out stats);
        return result;
    }

    private bool DetectImpossibleFrames(ImageGrid[] views)
    {
        var hasBad = false;
        // Every view is visited without stopping early, so each one gets its outliers masked even
        // after a bad view has been found.
        foreach (var v in views)
        {
            if (this.DetectImpossibleFrames(v))
                hasBad = true;
        }
        return hasBad;
    }

    /// <summary>
    /// Flags points whose squared distance exceeds three times the median squared distance. For
    /// example, with a median of 4 the threshold is 12, so a point at 13 is flagged. Flagged points
    /// are set in the view's rejected mask.
    /// </summary>
    private bool DetectImpossibleFrames(ImageGrid v)
    {
        var allDistSquared = new List<double>();
        for (int r = 0; r < v.GetRowCount(); r++)
        {
            for (int c = 0; c < v.GetColumnCount(); c++)
            {
                if ((v.TryGetPoint(r, c, out _, out _, out bool isRejected))
                    && !isRejected &&
                    (v.TryGetTransformedPoint(r, c, out _, out _, out double distSquared)))
                {
                    allDistSquared.Add(distSquared);
                }
            }
        }
        // With fewer than five usable corners no median is taken and nothing is masked.
        if (allDistSquared.Count < 5)
            return false;
        allDistSquared.Sort();
        // Count / 2 picks the upper middle value for even counts; with six sorted values it takes
        // index 3, the fourth smallest.
        var medDstSqr = allDistSquared[allDistSquared.Count / 2];
        var hasBad = false;
        for (int r = 0; r < v.GetRowCount(); r++)
        {
            for (int c = 0; c < v.GetColumnCount(); c++)
            {
                if ((v.TryGetPoint(r, c, out _, out _, out bool isRejected))
                    && !isRejected &&
                    (v.TryGetTransformedPoint(r, c, out _, out _, out double distSquared)))
                {
                    if ((distSquared > (3 * medDstSqr)))
                    {
                        // Setting the mask is what removes the corner from the next
                        // ProcessMultiple, which only uses corners that are not rejected.
                        v.GetRejectedMask()[r, c] = true;
                        hasBad = true;
                    }
                }
            }
        }
        return hasBad;
    }

    private CameraIntrinsics2 ProcessMultiple(ImageGrid[] views, out CameraIntrinsics stats)
    {
        // The first view sets the image size and centre for all views; First throws on an empty
        // array.
        var views0 = views.First();
        var originalCX = 0.5 * views0.GetWidth();
        var originalCY = 0.5 * views0.GetHeight();
        // This is the distance from the image centre to a corner; for 640 by 480 the centre is
        // (320, 240) and the distance is 400.
        var cornerRadSq = Math.Sqrt(originalCX * originalCX + originalCY * originalCY);
        // The diagonal field of view is treated as a full angle in degrees, and multiplying by
        // π/360 gives the half angle in radians. For example, 90 degrees gives tan(45°) = 1, so
        // the starting focal length equals the 400-pixel corner distance.
        var focalLength = cornerRadSq / Math.Tan(this.GetSettings().GetInitialDiagonalFieldOfView() * Math.PI / 360);
        var data = new SourceData();
        var result = new Approximation();
        data.ObservationRStdev = new Point2D(1, 1);
        data.Options.NThreads = Environment.ProcessorCount;
        data.Options.CalibrateIntOrF = this.GetSettings().GetCalibrateFocalLength();
        data.Options.CalibrateIntOrPP = this.GetSettings().GetCalibratePrincipalPoint();
        data.Options.CalibrateIntOrDistortionK1 = this.GetSettings().GetCalibrateK1();
        data.Options.CalibrateIntOrDistortionK2 = this.GetSettings().GetCalibrateK2();
        data.Options.ExpCalibrateIntOrDistortionK3 = this.GetSettings().GetCalibrateK3();
        data.Options.ExpCalibrateIntOrDistortionK4 = this.GetSettings().GetCalibrateK4();
        data.Options.CalibrateIntOrAspect = this.GetSettings().GetCalibrateAspect();
        data.Options.CalibrateIntOrShear = this.GetSettings().GetCalibrateShear();
        var cameraIntOrId = 0U;
        // Intrinsic id 0 is the only one and is shared by every view; the same start values go
        // into both the input data and the solver's initial guess.
        data.CameraIntOrs[cameraIntOrId] = result.IntOrs[cameraIntOrId] = new SourceData.CameraIntOr
        {
            F = focalLength,
            PrincipalPoint = new Point2D(0, 0),
            K1 = 0,
            K2 = 0,
            ExpK3 = 0,
            ExpK4 = 0,
            Aspect = 1,
            Shear = 0
        };
        data.Metadata.CameraNames = new Dictionary<uint, string>();
        // Every view starts on the z axis at this distance. With width 640, focal length 400 and a
        // GetBufferSeconds value of 10, it is 9 * 400 / 639, about 5.63.
        double cameraF = (this.GetSettings().GetBufferSeconds() - 1) * focalLength / (views0.GetWidth() - 1);
        data.Metadata.PointNames = new Dictionary<uint, string>();
        var pointNameGenerator = new Dictionary<uint, Tuple<int, int>>();
        uint pointsCount = 0;
        for (uint cameraExtOrId = 0; cameraExtOrId < views.Length; cameraExtOrId++)
        {
            var view = views[cameraExtOrId];
            data.Metadata.CameraNames[cameraExtOrId] = view.GetName();
            data.CameraToCameraIntOr[cameraExtOrId] = cameraIntOrId;
            var gcamera = new Approximation.CameraExtOr() { Position = new Point3D(0, 0, cameraF), Rotation = new Quaternion(1, 0, 0, 0) };
            result.ExtOrs[cameraExtOrId] = gcamera;
            for (int r = 0; r < view.GetRowCount(); r++)
            {
                for (int c = 0; c < view.GetColumnCount(); c++)
                {
                    if (view.TryGetPoint(r, c, out double x, out double y, out bool isRejected)
                        && !isRejected)
                    {
                        // Moves the origin to the image centre and flips y upward; in a 640 by 480
                        // image, pixel (100, 50) becomes (-220, 190).
                        x -= originalCX;
                        y = originalCY - y;
                        // Point ids keep counting across views, so the same grid corner seen in
                        // two views becomes two separate control points.
                        var gcpid = pointsCount++;
                        var observation = new SourceData.Observation() { CameraId = cameraExtOrId, PointId = gcpid };
                        observation.Coordinates.X = x;
                        observation.Coordinates.Y = y;
                        data.Observations.Add(observation);
                        data.Metadata.PointNames[gcpid] = view.GetName() + EncryptedResourceLoader.GetString(382311235) + r.ToString(CultureInfo.InvariantCulture) +
                                    EncryptedResourceLoader.GetString(382314415) + c.ToString(CultureInfo.InvariantCulture) + EncryptedResourceLoader.GetString(382311259);
                        // Control points are in grid units from the view's centre cell, with rows
                        // flipped to match the upward y of the observations.
                        var gcp = new Point3D((c - view.GetCenterColumn()), (view.GetCenterRow() - r), 0);
                        data.Gcps[gcpid] = result.Points[gcpid] = gcp;
                        // Stores the row and column of each point id so that UpdateViewResiduals
                        // can find the grid cell again.
                        pointNameGenerator[gcpid] = Tuple.Create(r, c);
                    }
                }
            }
        }

        // Control point spread uses the same ratio as the start distance; with GetBufferSeconds 10
        // and width 640 it is 9 / 639, about 0.014.
        var linearResidualWeight = (this.GetSettings().GetBufferSeconds() - 1d) / (views0.GetWidth() - 1d);
        data.GcpRStdev = new Point3D(linearResidualWeight, linearResidualWeight, linearResidualWeight);

        using (var s = SolverNet.CreateSolver())
        {
            s.SetData(data, result);
            // Rotations stay at the identity quaternion set above, so only the other unknowns are
            // adjusted.
            s.FixVariables(ISolverInterface.FixVariablesMask.Rotation);
            raltaTra.ObservationRejectSummary preparationStats;
            s.Prepare(out preparationStats);
            s.Solve(new SolverCallback(), false);
            var solved = s.GetResult();
            var residuals = s.GetResiduals();
            // Single requires exactly one intrinsic set in the result, which matches the one id
            // added above.
            var intOr = solved.IntOrs.Single();

            var resultCamera = new CameraIntrinsics2(
                views0.GetWidth(), views0.GetHeight(),
                intOr.Value.F <= 0.0 ? focalLength : intOr.Value.F,
                intOr.Value.PrincipalPoint.X,
                intOr.Value.PrincipalPoint.Y,
                intOr.Value.K1,
                intOr.Value.K2,
                intOr.Value.ExpK3,
                intOr.Value.ExpK4,
                intOr.Value.Aspect,
                intOr.Value.Shear);
            // The corner distance is passed on so that the report can turn the focal length into a
            // field of view.
            this.CreateHtmlReport(resultCamera, cornerRadSq);
            stats = this.RecordMetrics(views, resultCamera, residuals);

            // Runs after the statistics are recorded and fills the transformed points that the
            // outlier pass reads.
            UpdateViewResiduals(views, pointNameGenerator, residuals);

            return resultCamera;
        }
    }

    private static void UpdateViewResiduals(ImageGrid[] views, Dictionary<uint, Tuple<int, int>> pointNameGenerator, raltaTra.Residuals residuals)
    {
        // With no residuals nothing is written, and transformed points keep their earlier values.
        if (residuals?.Observations != null)
        {
            foreach (var camera in residuals.Observations)
            {
                // Camera keys beyond the view array are skipped rather than indexed.
                if (camera.Key >= views.Length)
                    continue;
                var view = views[(int)camera.Key];
                foreach (var point in camera.Value)
                {
                    if ((point.Value.ValueFlag == raltaTra.Residuals.Observation.ValueFlagType.Ok) && pointNameGenerator.TryGetValue(point.Key, out var pointName))
                    {
                        var r = pointName.Item1;
                        var c = pointName.Item2;
                        if ((view.TryGetPoint(r, c, out var x, out var y, out var isRejected)) && !isRejected)
                        {
                            // The residual is added to x but subtracted from y because
                            // observations used an upward y; a corner at (100, 50) with residual
                            // (2, 3) becomes (102, 47).
                            view.GetTransformedPoints()[r, c] = new zalleLixMath.Vector2d(x + point.Value.Value.X, y - point.Value.Value.Y);
                        }
                    }
                }
            }
        }
    }

    private CameraIntrinsics RecordMetrics(ImageGrid[] views, CameraIntrinsics2 result2, raltaTra.Residuals residuals)
    {
        raltaTra.ResidualsStatistics2D allCameras;
        raltaTra.ResidualsStatistics2D eachCamera;
        StringBuilder sb;
        int totalRejectedCount;
        string headerFormat;
        CameraIntrinsics result = null;
        sb = new StringBuilder(EncryptedResourceLoader.GetString(382311251));
        sb.AppendLine();

        headerFormat = EncryptedResourceLoader.GetString(382311266);

        // If there are no statistics or no Good entry, the method returns null and logs only the
        // title line.
        if ((residuals?.ObservationsStatistics) != null)
        {
            raltaTra.Residuals.PointQualification qual = raltaTra.Residuals.PointQualification.Good;
            if (residuals.ObservationsStatistics.TryGetValue(qual, out var d))
            {
                totalRejectedCount = 0;
                sb.AppendFormat(
                    headerFormat,
                    EncryptedResourceLoader.GetString(382311080),
                    EncryptedResourceLoader.GetString(382311100),
                    EncryptedResourceLoader.GetString(382311117),
                    EncryptedResourceLoader.GetString(382311135),
                    EncryptedResourceLoader.GetString(382311121),
                    EncryptedResourceLoader.GetString(382311141)
                    );
                foreach (var perCamera in d.IndividualCameras)
                {
                    string cameraName;
                    int rejectedCount;
                    eachCamera = perCamera.Value;
                    // Solver cameras without a matching view get a formatted name and zero
                    // rejections, and no statistics are stored on any view for them.
                    if (perCamera.Key < (uint)views.Length)
                    {
                        var v = views[perCamera.Key];
                        cameraName = v.GetName();
                        rejectedCount = v.CountMasked();
                        // Each view keeps its own count, rejected total, mean, max and RMS error
                        // for later reading.
                        v.SetErrorStatistics(new CameraIntrinsics(eachCamera.XY.Count, rejectedCount,
                            eachCamera.XY.Mean, eachCamera.XY.Max, eachCamera.XY.RMS));
                    }
                    else
                    {
                        cameraName = string.Format(EncryptedResourceLoader.GetString(382311158),
                            perCamera.Key);
                        rejectedCount = 0;
                    }
                    sb.AppendFormat(
                        headerFormat,
                        cameraName,
                        eachCamera.XY.Mean,
                        eachCamera.XY.RMS,
                        eachCamera.XY.Max,
                        eachCamera.XY.Count,
                        rejectedCount);
                    // This total sums rejected (masked) counts. It feeds the rejected column of
                    // the overall row.
                    totalRejectedCount += rejectedCount;
                }
                allCameras = d.AllCameras;
                sb.AppendFormat(
                    headerFormat,
                    EncryptedResourceLoader.GetString(382310920),
                    allCameras.XY.Mean,
                    allCameras.XY.RMS,
                    allCameras.XY.Max,
                    allCameras.XY.Count,
                    totalRejectedCount);
                // The returned summary uses the solver's all-camera figures together with the
                // masked total summed above.
                result = new CameraIntrinsics(allCameras.XY.Count, totalRejectedCount, allCameras.XY.Mean, allCameras.XY.Max, allCameras.XY.RMS);
            }
        }
        LogWriter.Information(sb.ToString());
        return result;
    }

    private void CreateHtmlReport(CameraIntrinsics2 result, double max)
    {
        var sb = new StringBuilder(EncryptedResourceLoader.GetString(382330286));
        sb.AppendLine();
        if (this.GetSettings().GetCalibrateFocalLength())
        {
            // 114.59155902616465 is 360/π, which doubles the half angle from Atan2 and converts it
            // to degrees; a focal length of 400 with a corner distance of 400 gives 90 degrees.
            sb.AppendLine(string.Format(EncryptedResourceLoader.GetString(382330292), result.FocalLengthPixels, 114.59155902616465 * Math.Atan2(max, result.FocalLengthPixels)));
        }
        // Only parameters that the settings let the solver change are written, each on its own
        // line.
        if (this.GetSettings().GetCalibratePrincipalPoint())
        {
            sb.AppendLine(string.Format(EncryptedResourceLoader.GetString(382330332), result.PrincipalPointX));
            sb.AppendLine(string.Format(EncryptedResourceLoader.GetString(382330349), result.PrincipalPointY));
        }
        if (this.GetSettings().GetCalibrateK1())
        {
            sb.AppendLine(string.Format(EncryptedResourceLoader.GetString(382330366), result.DistortionK1));
        }
        if (this.GetSettings().GetCalibrateK2())
        {
            sb.AppendLine(string.Format(EncryptedResourceLoader.GetString(382330127), result.DistortionK2));
        }
        if (this.GetSettings().GetCalibrateK3())
        {
            sb.AppendLine(string.Format(EncryptedResourceLoader.GetString(382330112), result.DistortionK3));
        }
        if (this.GetSettings().GetCalibrateK4())
        {
            sb.AppendLine(string.Format(EncryptedResourceLoader.GetString(382330129), result.DistortionK4));
        }
        if (this.GetSettings().GetCalibrateAspect())
        {
            sb.AppendLine(string.Format(EncryptedResourceLoader.GetString(382330146), result.PixelAspectRatio));
        }
        if (this.GetSettings().GetCalibrateShear())
        {
            sb.AppendLine(string.Format(EncryptedResourceLoader.GetString(382330191), result.PixelShear));
        }

        LogWriter.Information(sb.ToString());
    }

    /// <summary>
    /// The restart handler does nothing, and Step always returns the default value of the callback
    /// return type.
    /// </summary>
    private sealed class SolverCallback : raltaTra.IIterationCallback
    {
        public void HandleRestart(raltaTra.SolverSummary summary, int restartIndex, ref raltaTra.ObservationRejectSummary rejectSummary, int rejectedCount, int totalCount)
        {
        }

        public raltaTra.IIterationCallback.CallbackReturnType Step(ref raltaTra.IIterationCallback.IterationSummary summary, double cost, int iteration, int totalIterations)
        {
            return default(raltaTra.IIterationCallback.CallbackReturnType);
        }
    }
}
