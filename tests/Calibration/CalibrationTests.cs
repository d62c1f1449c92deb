using System;
using System.Collections.Generic;
using System.Linq;
using raltaTra;
using zalleLixMath;
using Xunit;

namespace cymeRo.Tests.Calibration
{
    /// <summary>
    /// Synthetic views of the pattern's grid (7 rows, 12 columns) seen by a known camera, calibrated by
    /// CalibrationService as CalibrationRunnerViewModel runs it (F, principal point and K1 calibrated, diagonal field
    /// of view 75, 12 grid columns).
    /// </summary>
    public class CalibrationTests
    {
        const int Width = 640, Height = 480, Rows = 7, Columns = 12;
        // The known camera, in the service's centred, Y-up image frame; F is the one a diagonal field of view of 75
        // degrees gives: the service fixes the views' rotation, and facing the grid F trades against the distance.
        static readonly double F = 400 / Math.Tan(75 * Math.PI / 360);
        const double PrincipalX = 6, PrincipalY = -4, K1 = -0.12;

        /// <summary>
        /// Image points (Y down) of each view; a view is a camera at (x, y, z) from the grid centre, turned by degX
        /// about X, then degY about Y, looking along its -Z axis.
        /// </summary>
        static Vector2d[][,] Views(params (double x, double y, double z, double degX, double degY)[] poses)
        {
            var noise = new Random(7);
            return poses.Select(pose =>
            {
                double a = pose.degX * Math.PI / 180, b = pose.degY * Math.PI / 180;
                // R = Ry * Rx, camera to ground, stored by rows.
                var r = new[,] { { Math.Cos(b), Math.Sin(b) * Math.Sin(a), Math.Sin(b) * Math.Cos(a) }, { 0, Math.Cos(a), -Math.Sin(a) }, { -Math.Sin(b), Math.Cos(b) * Math.Sin(a), Math.Cos(b) * Math.Cos(a) } };
                var position = new[] { pose.x, pose.y, pose.z };
                var points = new Vector2d[Rows, Columns];
                for (int row = 0; row < Rows; row++)
                    for (int column = 0; column < Columns; column++)
                    {
                        var ground = new double[] { column - 5.5, 3 - row, 0 };
                        var d = Enumerable.Range(0, 3).Select(k => ground[k] - position[k]).ToArray();
                        var c = Enumerable.Range(0, 3).Select(k => (r[0, k] * d[0] + r[1, k] * d[1] + r[2, k] * d[2])).ToArray();
                        double x = c[0] / -c[2], y = c[1] / -c[2], distortion = 1 + K1 * (x * x + y * y);
                        var gauss = 0.1 * Math.Sqrt(-2 * Math.Log(1 - noise.NextDouble()));
                        var phase = 2 * Math.PI * noise.NextDouble();
                        points[row, column] = new Vector2d(0.5 * Width + F * x * distortion + PrincipalX + gauss * Math.Cos(phase),
                            0.5 * Height - (F * y * distortion + PrincipalY) + gauss * Math.Sin(phase));
                    }
                return points;
            }).ToArray();
        }

        static CalibrationService Service()
        {
            // As CalibrationRunnerViewModel.RunCalibrationAsync sets them for one coefficient, no aspect, no shear.
            var options = new RecorderOptions();
            options.SetCalibrateK1(true);
            options.SetCalibrateK2(false);
            options.SetCalibrateK3(false);
            options.SetCalibrateK4(false);
            options.SetInitialDiagonalFieldOfView(75);
            options.SetCalibrateAspect(false);
            options.SetCalibrateShear(false);
            return new CalibrationService(options);
        }

        [Fact]
        public void ServiceRecoversTheCameraAndFlagsTheOutlier()
        {
            var views = Views((0, 0, 9, 0, 0), (1.5, 1, 10, 0, 0), (-1.5, -1, 8.5, 0, 0), (1, -1.5, 9.5, 0, 0), (-1, 1.5, 11, 0, 0))
                .Select((points, i) => new ImageGrid("Frame #" + (i + 1), Width, Height, points)).ToArray();
            views[2].GetPoints()[4, 7] = new Vector2d(views[2].GetPoints()[4, 7].X + 15, views[2].GetPoints()[4, 7].Y);

            var result = Service().Calibrate(views, out var statistics);

            Assert.InRange(result.FocalLengthPixels, F - 2, F + 2);
            Assert.InRange(result.PrincipalPointX, PrincipalX - 1, PrincipalX + 1);
            Assert.InRange(result.PrincipalPointY, PrincipalY - 1, PrincipalY + 1);
            Assert.InRange(result.DistortionK1, K1 - 0.01, K1 + 0.01);
            Assert.True(views[2].GetRejectedMask()[4, 7]);
            Assert.InRange(statistics.GetRejectedCount(), 1, 3);
            Assert.True(statistics.GetMeanError() < 0.3);
        }

        [Fact]
        public void TooFewPointsAreRefused()
        {
            // Two points found in each of three frames: 12 coordinates for F, the principal point, K1 and three
            // camera positions.
            var views = Views((0, 0, 9, 0, 0), (1.5, 1, 10, 0, 0), (-1.5, -1, 8.5, 0, 0)).Select((points, i) =>
            {
                for (int row = 0; row < Rows; row++)
                    for (int column = row == 3 ? 2 : 0; column < Columns; column++)
                        points[row, column] = EllipseDetector.MissingPoint;
                return new ImageGrid("Frame #" + (i + 1), Width, Height, points);
            }).ToArray();

            Assert.Throws<InvalidOperationException>(() => Service().Calibrate(views, out _));
        }

        sealed class Callback : IIterationCallback
        {
            public readonly List<(int restartIndex, int rejectedCount, int totalCount)> Restarts = new List<(int, int, int)>();

            public void HandleRestart(SolverSummary summary, int restartIndex, ref ObservationRejectSummary rejectSummary, int rejectedCount, int totalCount)
            {
                Restarts.Add((restartIndex, rejectedCount, totalCount));
            }

            public IIterationCallback.CallbackReturnType Step(ref IIterationCallback.IterationSummary summary, double cost, int iteration, int totalIterations)
            {
                return default(IIterationCallback.CallbackReturnType);
            }
        }

        /// <summary>
        /// SourceData as CalibrationService.ProcessMultiple builds it (the centre cell is row 3, column 6).
        /// </summary>
        static (SourceData, Approximation) Build(Vector2d[][,] views)
        {
            var focalLength = 400 / Math.Tan(75 * Math.PI / 360);
            var data = new SourceData();
            var result = new Approximation();
            data.ObservationRStdev = new Point2D(1, 1);
            data.Options.NThreads = Environment.ProcessorCount;
            data.Options.CalibrateIntOrF = data.Options.CalibrateIntOrPP = data.Options.CalibrateIntOrDistortionK1 = true;
            data.CameraIntOrs[0] = result.IntOrs[0] = new SourceData.CameraIntOr { F = focalLength, PrincipalPoint = new Point2D(0, 0), Aspect = 1 };
            double cameraF = (Columns - 1) * focalLength / (Width - 1);
            uint pointsCount = 0;
            for (uint cameraExtOrId = 0; cameraExtOrId < views.Length; cameraExtOrId++)
            {
                data.CameraToCameraIntOr[cameraExtOrId] = 0;
                result.ExtOrs[cameraExtOrId] = new Approximation.CameraExtOr { Position = new Point3D(0, 0, cameraF), Rotation = new raltaTra.Quaternion(1, 0, 0, 0) };
                for (int r = 0; r < Rows; r++)
                    for (int c = 0; c < Columns; c++)
                    {
                        var gcpid = pointsCount++;
                        var observation = new SourceData.Observation { CameraId = cameraExtOrId, PointId = gcpid };
                        observation.Coordinates.X = views[cameraExtOrId][r, c].X - 0.5 * Width;
                        observation.Coordinates.Y = 0.5 * Height - views[cameraExtOrId][r, c].Y;
                        data.Observations.Add(observation);
                        data.Gcps[gcpid] = result.Points[gcpid] = new Point3D(c - 6, 3 - r, 0);
                    }
            }
            var linearResidualWeight = (Columns - 1d) / (Width - 1d);
            data.GcpRStdev = new Point3D(linearResidualWeight, linearResidualWeight, linearResidualWeight);
            return (data, result);
        }

        [Fact]
        public void SolverWithFreeRotationRecoversTheFocalLengthFromTiltedViews()
        {
            // The service fixes rotation; free, the views may be tilted, and F is found from any start.
            var (data, approximation) = Build(Views((0, 0, 14, 0, 0), (0, -4.8, 13.2, 20, 0), (0, 4.8, 13.2, -20, 0), (4.8, 0, 13.2, 0, 20), (-4.8, 0, 13.2, 0, -20)));
            approximation.IntOrs[0].F = data.CameraIntOrs[0].F = 450;
            using (var solver = SolverNet.CreateSolver())
            {
                solver.SetData(data, approximation);
                solver.Prepare(out _);
                solver.Solve(new Callback(), false);
                var intOr = solver.GetResult().IntOrs.Single().Value;
                Assert.InRange(intOr.F, F - 3, F + 3);
                Assert.InRange(intOr.PrincipalPoint.X, PrincipalX - 1, PrincipalX + 1);
                Assert.InRange(intOr.PrincipalPoint.Y, PrincipalY - 1, PrincipalY + 1);
                Assert.InRange(intOr.K1, K1 - 0.01, K1 + 0.01);
            }
        }

        [Fact]
        public void SolverRejectsTheOutlierAndSkipsPointsWithoutGround()
        {
            var (data, approximation) = Build(Views((0, 0, 9, 0, 0), (1.5, 1, 10, 0, 0), (-1.5, -1, 8.5, 0, 0)));
            data.Observations[40].Coordinates.X += 15;
            data.Observations.Add(new SourceData.Observation { CameraId = 1, PointId = 9999 });
            var callback = new Callback();
            using (var solver = SolverNet.CreateSolver())
            {
                solver.SetData(data, approximation);
                solver.FixVariables(ISolverInterface.FixVariablesMask.Rotation);
                solver.Prepare(out var preparation);
                solver.Solve(callback, true);
                var residuals = solver.GetResiduals();

                Assert.Equal(1, preparation.No3D);
                Assert.Equal(new[] { (1, 1, 3 * Rows * Columns) }, callback.Restarts);
                var flags = residuals.Observations.SelectMany(camera => camera.Value).ToDictionary(point => point.Key, point => point.Value.ValueFlag);
                Assert.Equal(Residuals.Observation.ValueFlagType.Rejected, flags[40]);
                Assert.Equal(3 * Rows * Columns - 1, flags.Values.Count(flag => flag == Residuals.Observation.ValueFlagType.Ok));
                Assert.True(residuals.ObservationsStatistics[Residuals.PointQualification.Good].AllCameras.XY.RMS < 0.3);
            }
        }
    }
}
