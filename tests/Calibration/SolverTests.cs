using System;
using System.Collections.Generic;
using System.Linq;
using raltaTra;
using Xunit;

namespace cymeRo.Tests.Calibration
{
    /// <summary>
    /// Synthetic views of a grid seen by a known camera, turned into SourceData the way CalibrationService.ProcessMultiple
    /// does (its settings: F, principal point and K1 calibrated, diagonal field of view 75, 12 grid columns). When that
    /// service builds, Views() feeds ImageGrids and the tests go through CalibrationService.Calibrate.
    /// </summary>
    public class SolverTests
    {
        const int Width = 640, Height = 480, Rows = 9, Columns = 12;
        // The known camera, in the solver's centred, Y-up image frame.
        const double F = 560, PrincipalX = 6, PrincipalY = -4, K1 = -0.12;

        /// <summary>
        /// Image points (Y down) of each view; a view is a camera turned by degX about X, then degY about Y, standing
        /// 14 grid units from the grid centre along its own axis.
        /// </summary>
        static (double X, double Y)[][,] Views(params (double degX, double degY)[] poses)
        {
            var noise = new Random(7);
            return poses.Select(pose =>
            {
                double a = pose.degX * Math.PI / 180, b = pose.degY * Math.PI / 180;
                // R = Ry * Rx, camera to ground, stored by rows.
                var r = new[,] { { Math.Cos(b), Math.Sin(b) * Math.Sin(a), Math.Sin(b) * Math.Cos(a) }, { 0, Math.Cos(a), -Math.Sin(a) }, { -Math.Sin(b), Math.Cos(b) * Math.Sin(a), Math.Cos(b) * Math.Cos(a) } };
                var points = new (double X, double Y)[Rows, Columns];
                for (int row = 0; row < Rows; row++)
                    for (int column = 0; column < Columns; column++)
                    {
                        var ground = new double[] { column - Columns / 2, Rows / 2 - row, 0 };
                        var d = Enumerable.Range(0, 3).Select(k => ground[k] - 14 * r[k, 2]).ToArray();
                        var c = Enumerable.Range(0, 3).Select(k => (r[0, k] * d[0] + r[1, k] * d[1] + r[2, k] * d[2])).ToArray();
                        double x = c[0] / -c[2], y = c[1] / -c[2], distortion = 1 + K1 * (x * x + y * y);
                        var gauss = 0.1 * Math.Sqrt(-2 * Math.Log(1 - noise.NextDouble()));
                        var phase = 2 * Math.PI * noise.NextDouble();
                        points[row, column] = (0.5 * Width + F * x * distortion + PrincipalX + gauss * Math.Cos(phase),
                            0.5 * Height - (F * y * distortion + PrincipalY) + gauss * Math.Sin(phase));
                    }
                return points;
            }).ToArray();
        }

        /// <summary>
        /// As CalibrationService.ProcessMultiple builds them; the centre cell is the middle one.
        /// </summary>
        static (SourceData, Approximation) Build((double X, double Y)[][,] views)
        {
            var originalCX = 0.5 * Width;
            var originalCY = 0.5 * Height;
            var cornerRadSq = Math.Sqrt(originalCX * originalCX + originalCY * originalCY);
            var focalLength = cornerRadSq / Math.Tan(75 * Math.PI / 360);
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
                result.ExtOrs[cameraExtOrId] = new Approximation.CameraExtOr { Position = new Point3D(0, 0, cameraF), Rotation = new Quaternion(1, 0, 0, 0) };
                for (int r = 0; r < Rows; r++)
                    for (int c = 0; c < Columns; c++)
                    {
                        var gcpid = pointsCount++;
                        var observation = new SourceData.Observation { CameraId = cameraExtOrId, PointId = gcpid };
                        observation.Coordinates.X = views[cameraExtOrId][r, c].X - originalCX;
                        observation.Coordinates.Y = originalCY - views[cameraExtOrId][r, c].Y;
                        data.Observations.Add(observation);
                        data.Gcps[gcpid] = result.Points[gcpid] = new Point3D(c - Columns / 2, Rows / 2 - r, 0);
                    }
            }
            var linearResidualWeight = (Columns - 1d) / (Width - 1d);
            data.GcpRStdev = new Point3D(linearResidualWeight, linearResidualWeight, linearResidualWeight);
            return (data, result);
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

        [Fact]
        public void RecoversFocalLengthPrincipalPointAndK1FromTiltedViews()
        {
            // Rotation stays free: fixed at none (as CalibrationService asks) the views must face the grid, where F
            // trades against the distance and only F / distance is found.
            var (data, approximation) = Build(Views((0, 0), (20, 0), (-20, 0), (0, 20), (0, -20), (15, 15)));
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
                Assert.True(solver.GetResiduals().ObservationsStatistics[Residuals.PointQualification.Good].AllCameras.XY.RMS < 0.3);
            }
        }

        [Fact]
        public void FixedRotationFitsFacingViewsRejectsTheOutlierAndSkipsPointsWithoutGround()
        {
            var (data, approximation) = Build(Views((0, 0), (0, 0), (0, 0)));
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
                Assert.All(solver.GetResult().ExtOrs.Values, extOr => Assert.Equal(1, extOr.Rotation.W));
            }
        }
    }
}
