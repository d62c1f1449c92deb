using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;

namespace raltaTra
{
    /// <summary>
    /// Bundle adjustment of the cameras to fixed ground points: the enabled intrinsics of every block and the pose of
    /// every camera that minimise the weighted reprojection error, found by MathNet's Levenberg-Marquardt.
    /// Camera model (ground frame and centred image both Y up): a camera at Position with Rotation (camera to ground)
    /// looks along its -Z axis; a ground point in its frame, Pc = R^T (P - Position), gives x = Pc.X / -Pc.Z,
    /// y = Pc.Y / -Pc.Z, r^2 = x^2 + y^2, d = 1 + K1 r^2 + K2 r^4 + ExpK3 r^6 + ExpK4 r^8, and the image point
    /// u = F (x d + Shear y d) + PrincipalPoint.X, v = F Aspect y d + PrincipalPoint.Y.
    /// </summary>
    internal sealed class BundleSolver : ISolverInterface
    {
        // Parameters of an intrinsic block: F, PrincipalPoint.X, .Y, K1, K2, ExpK3, ExpK4, Aspect, Shear; of a camera:
        // Position.X, .Y, .Z and a rotation vector applied after the approximation's rotation.
        private const int IntOrSize = 9;
        private const int ExtOrSize = 6;
        // An observation is rejected when its standardised residual passes this many times the larger of 1 and the
        // fit's a posteriori standard deviation of unit weight.
        private const double RejectThreshold = 3;

        private SourceData data;
        private Approximation approximation;
        private ISolverInterface.FixVariablesMask fixedVariables;
        private uint[] intOrIds;
        private uint[] cameraIds;
        private readonly List<SourceData.Observation> observations = new List<SourceData.Observation>();
        private readonly List<int> observationIntOr = new List<int>();
        private readonly List<int> observationCamera = new List<int>();
        private readonly List<Point3D> observationPoint = new List<Point3D>();
        private readonly List<Point2D> observationStdev = new List<Point2D>();
        private bool[] rejected;
        private Vector<double> parameters;
        private List<bool> isFixed;
        private ObservationRejectSummary rejectSummary;
        private int totalIterations;

        public void SetData(SourceData data, Approximation approximation)
        {
            this.data = data;
            this.approximation = approximation;
        }

        public void FixVariables(ISolverInterface.FixVariablesMask mask)
        {
            this.fixedVariables = mask;
        }

        /// <summary>
        /// Sets up the unknowns from the approximation and takes every observation whose point is a ground point.
        /// Throws InvalidOperationException when they give fewer image coordinates than there are unknowns.
        /// </summary>
        public void Prepare(out ObservationRejectSummary summary)
        {
            var options = this.data.Options;
            var calibrated = new[] { options.CalibrateIntOrF, options.CalibrateIntOrPP, options.CalibrateIntOrPP,
                options.CalibrateIntOrDistortionK1, options.CalibrateIntOrDistortionK2, options.ExpCalibrateIntOrDistortionK3,
                options.ExpCalibrateIntOrDistortionK4, options.CalibrateIntOrAspect, options.CalibrateIntOrShear };
            var fixRotation = (this.fixedVariables & ISolverInterface.FixVariablesMask.Rotation) != 0;
            this.intOrIds = this.data.CameraIntOrs.Keys.OrderBy(id => id).ToArray();
            this.cameraIds = this.approximation.ExtOrs.Keys.OrderBy(id => id).ToArray();
            var values = new List<double>();
            this.isFixed = new List<bool>();
            foreach (var id in this.intOrIds)
            {
                var intOr = this.approximation.IntOrs[id];
                values.AddRange(new[] { intOr.F, intOr.PrincipalPoint.X, intOr.PrincipalPoint.Y, intOr.K1, intOr.K2, intOr.ExpK3, intOr.ExpK4, intOr.Aspect, intOr.Shear });
                this.isFixed.AddRange(calibrated.Select(c => !c));
            }
            foreach (var id in this.cameraIds)
            {
                var position = this.approximation.ExtOrs[id].Position;
                values.AddRange(new[] { position.X, position.Y, position.Z, 0, 0, 0 });
                this.isFixed.AddRange(new[] { false, false, false, fixRotation, fixRotation, fixRotation });
            }
            this.parameters = Vector<double>.Build.DenseOfEnumerable(values);

            this.observations.Clear();
            this.observationIntOr.Clear();
            this.observationCamera.Clear();
            this.observationPoint.Clear();
            this.observationStdev.Clear();
            this.rejectSummary = new ObservationRejectSummary();
            var rotations = this.Rotations(this.parameters);
            foreach (var observation in this.data.Observations)
            {
                if (!this.data.Gcps.TryGetValue(observation.PointId, out var point))
                {
                    this.rejectSummary.No3D++;
                    continue;
                }
                var camera = Array.IndexOf(this.cameraIds, observation.CameraId);
                var intOr = Array.IndexOf(this.intOrIds, this.data.CameraToCameraIntOr[observation.CameraId]);
                this.observations.Add(observation);
                this.observationIntOr.Add(intOr);
                this.observationCamera.Add(camera);
                this.observationPoint.Add(point);
                // The ground point's standard deviation adds to the observation's as seen from the approximation:
                // F / depth pixels per ground unit.
                this.Project(this.parameters, rotations, this.observations.Count - 1, out _, out _, out var depth);
                var scale = this.parameters[intOr * IntOrSize] / depth;
                this.observationStdev.Add(new Point2D(
                    Math.Sqrt(Sq(this.data.ObservationRStdev.X) + Sq(scale * this.data.GcpRStdev.X)),
                    Math.Sqrt(Sq(this.data.ObservationRStdev.Y) + Sq(scale * this.data.GcpRStdev.Y))));
            }
            var unknowns = this.isFixed.Count(f => !f);
            if (2 * this.observations.Count < unknowns)
                throw new InvalidOperationException($"Too few observations: {2 * this.observations.Count} image coordinates for {unknowns} unknowns.");
            this.rejected = new bool[this.observations.Count];
            this.totalIterations = 0;
            summary = this.rejectSummary;
        }

        public SolverSummary Solve(IIterationCallback callback, bool rejectObservations)
        {
            var summary = this.Minimize(callback);
            for (int restart = 1; rejectObservations; restart++)
            {
                var rejectedCount = this.RejectOutliers();
                if (rejectedCount == 0)
                    break;
                this.rejectSummary.Rejected += rejectedCount;
                callback.HandleRestart(summary, restart, ref this.rejectSummary, rejectedCount, this.observations.Count);
                summary = this.Minimize(callback);
            }
            return summary;
        }

        public Approximation GetResult()
        {
            var result = new Approximation();
            var p = this.parameters;
            for (int i = 0; i < this.intOrIds.Length; i++)
            {
                var k = i * IntOrSize;
                result.IntOrs[this.intOrIds[i]] = new SourceData.CameraIntOr
                {
                    F = p[k],
                    PrincipalPoint = new Point2D(p[k + 1], p[k + 2]),
                    K1 = p[k + 3],
                    K2 = p[k + 4],
                    ExpK3 = p[k + 5],
                    ExpK4 = p[k + 6],
                    Aspect = p[k + 7],
                    Shear = p[k + 8]
                };
            }
            for (int i = 0; i < this.cameraIds.Length; i++)
            {
                var c = this.intOrIds.Length * IntOrSize + i * ExtOrSize;
                result.ExtOrs[this.cameraIds[i]] = new Approximation.CameraExtOr { Position = new Point3D(p[c], p[c + 1], p[c + 2]), Rotation = this.Rotation(p, i) };
            }
            foreach (var point in this.approximation.Points)
                result.Points[point.Key] = point.Value;
            return result;
        }

        public Residuals GetResiduals()
        {
            var residuals = new Residuals();
            var rotations = this.Rotations(this.parameters);
            for (int i = 0; i < this.observations.Count; i++)
            {
                var observation = this.observations[i];
                this.Project(this.parameters, rotations, i, out var u, out var v, out _);
                var value = new Point2D(u - observation.Coordinates.X, v - observation.Coordinates.Y);
                if (!residuals.Observations.TryGetValue(observation.CameraId, out var camera))
                    residuals.Observations[observation.CameraId] = camera = new Dictionary<uint, Residuals.Observation>();
                camera[observation.PointId] = new Residuals.Observation
                {
                    ValueFlag = this.rejected[i] ? Residuals.Observation.ValueFlagType.Rejected : Residuals.Observation.ValueFlagType.Ok,
                    Value = value
                };
                var length = Math.Sqrt(Sq(value.X) + Sq(value.Y));
                foreach (var qualification in new[] { this.rejected[i] ? Residuals.PointQualification.Rejected : Residuals.PointQualification.Good, Residuals.PointQualification.Total })
                {
                    if (!residuals.ObservationsStatistics.TryGetValue(qualification, out var statistics))
                        residuals.ObservationsStatistics[qualification] = statistics = new Residuals.ObservationStatistics();
                    statistics.Add(observation.CameraId, length);
                }
            }
            return residuals;
        }

        public void Dispose()
        {
        }

        private SolverSummary Minimize(IIterationCallback callback)
        {
            var active = Enumerable.Range(0, this.observations.Count).Where(i => !this.rejected[i]).ToArray();
            var observed = Vector<double>.Build.Dense(2 * active.Length);
            var weights = Vector<double>.Build.Dense(2 * active.Length);
            for (int n = 0; n < active.Length; n++)
            {
                var i = active[n];
                observed[2 * n] = this.observations[i].Coordinates.X;
                observed[2 * n + 1] = this.observations[i].Coordinates.Y;
                weights[2 * n] = 1 / Sq(this.observationStdev[i].X);
                weights[2 * n + 1] = 1 / Sq(this.observationStdev[i].Y);
            }
            Func<Vector<double>, double> cost = p =>
            {
                var residual = this.Model(p, active) - observed;
                return 0.5 * residual.PointwiseMultiply(residual).DotProduct(weights);
            };
            var summary = new SolverSummary { InitialCost = cost(this.parameters) };
            var iteration = 0;
            var previous = this.parameters;
            // MathNet asks for the Jacobian once at the start and then at every point it accepts.
            Func<Vector<double>, Vector<double>, Matrix<double>> jacobian = (p, x) =>
            {
                var iterationSummary = new IIterationCallback.IterationSummary { StepNorm = (p - previous).L2Norm() };
                previous = p;
                callback.Step(ref iterationSummary, cost(p), iteration++, this.totalIterations++);
                return this.Jacobian(p, active);
            };
            var objective = ObjectiveFunction.NonlinearModel((p, x) => this.Model(p, active), jacobian, observed, observed, weights);
            var result = new LevenbergMarquardtMinimizer().FindMinimum(objective, this.parameters, isFixed: this.isFixed);
            this.parameters = result.MinimizingPoint;
            summary.FinalCost = cost(this.parameters);
            summary.Iterations = result.Iterations;
            return summary;
        }

        /// <summary>
        /// Central differences, one parameter per task.
        /// </summary>
        private Matrix<double> Jacobian(Vector<double> p, int[] active)
        {
            var jacobian = Matrix<double>.Build.Dense(2 * active.Length, p.Count);
            Parallel.For(0, p.Count, new ParallelOptions { MaxDegreeOfParallelism = this.data.Options.NThreads }, j =>
            {
                if (this.isFixed[j])
                    return;
                var h = 1e-6 * Math.Max(1, Math.Abs(p[j]));
                var shifted = p.Clone();
                shifted[j] += h;
                var plus = this.Model(shifted, active);
                shifted[j] -= 2 * h;
                jacobian.SetColumn(j, (plus - this.Model(shifted, active)) / (2 * h));
            });
            return jacobian;
        }

        private int RejectOutliers()
        {
            var rotations = this.Rotations(this.parameters);
            var standardised = new double[this.observations.Count];
            var sum = 0.0;
            var count = 0;
            for (int i = 0; i < this.observations.Count; i++)
            {
                if (this.rejected[i])
                    continue;
                this.Project(this.parameters, rotations, i, out var u, out var v, out _);
                var observation = this.observations[i].Coordinates;
                standardised[i] = Math.Sqrt(Sq((u - observation.X) / this.observationStdev[i].X) + Sq((v - observation.Y) / this.observationStdev[i].Y));
                sum += Sq(standardised[i]);
                count++;
            }
            var sigma0 = Math.Sqrt(sum / Math.Max(1, 2 * count - this.isFixed.Count(f => !f)));
            var rejectedCount = 0;
            for (int i = 0; i < this.observations.Count; i++)
            {
                if (!this.rejected[i] && standardised[i] > RejectThreshold * Math.Max(1, sigma0))
                {
                    this.rejected[i] = true;
                    rejectedCount++;
                }
            }
            return rejectedCount;
        }

        private Vector<double> Model(Vector<double> p, int[] active)
        {
            var rotations = this.Rotations(p);
            var values = Vector<double>.Build.Dense(2 * active.Length);
            for (int n = 0; n < active.Length; n++)
            {
                this.Project(p, rotations, active[n], out var u, out var v, out _);
                values[2 * n] = u;
                values[2 * n + 1] = v;
            }
            return values;
        }

        private void Project(Vector<double> p, double[][] rotations, int i, out double u, out double v, out double depth)
        {
            var k = this.observationIntOr[i] * IntOrSize;
            var c = this.intOrIds.Length * IntOrSize + this.observationCamera[i] * ExtOrSize;
            var r = rotations[this.observationCamera[i]];
            var point = this.observationPoint[i];
            double dx = point.X - p[c], dy = point.Y - p[c + 1], dz = point.Z - p[c + 2];
            depth = -(r[2] * dx + r[5] * dy + r[8] * dz);
            var x = (r[0] * dx + r[3] * dy + r[6] * dz) / depth;
            var y = (r[1] * dx + r[4] * dy + r[7] * dz) / depth;
            var r2 = x * x + y * y;
            var d = 1 + r2 * (p[k + 3] + r2 * (p[k + 4] + r2 * (p[k + 5] + r2 * p[k + 6])));
            u = p[k] * (x * d + p[k + 8] * y * d) + p[k + 1];
            v = p[k] * p[k + 7] * y * d + p[k + 2];
        }

        /// <summary>
        /// Row-major rotation matrices (camera to ground) of every camera.
        /// </summary>
        private double[][] Rotations(Vector<double> p)
        {
            var rotations = new double[this.cameraIds.Length][];
            for (int i = 0; i < rotations.Length; i++)
            {
                var q = this.Rotation(p, i);
                double w = q.W, x = q.X, y = q.Y, z = q.Z;
                rotations[i] = new[]
                {
                    1 - 2 * (y * y + z * z), 2 * (x * y - w * z), 2 * (x * z + w * y),
                    2 * (x * y + w * z), 1 - 2 * (x * x + z * z), 2 * (y * z - w * x),
                    2 * (x * z - w * y), 2 * (y * z + w * x), 1 - 2 * (x * x + y * y)
                };
            }
            return rotations;
        }

        /// <summary>
        /// The approximation's rotation followed by the camera's rotation vector.
        /// </summary>
        private Quaternion Rotation(Vector<double> p, int camera)
        {
            var c = this.intOrIds.Length * IntOrSize + camera * ExtOrSize + 3;
            double ax = p[c], ay = p[c + 1], az = p[c + 2];
            var angle = Math.Sqrt(ax * ax + ay * ay + az * az);
            var s = angle > 0 ? Math.Sin(angle / 2) / angle : 0.5;
            double bw = Math.Cos(angle / 2), bx = s * ax, by = s * ay, bz = s * az;
            var a = this.approximation.ExtOrs[this.cameraIds[camera]].Rotation;
            var q = new Quaternion(
                a.W * bw - a.X * bx - a.Y * by - a.Z * bz,
                a.W * bx + a.X * bw + a.Y * bz - a.Z * by,
                a.W * by - a.X * bz + a.Y * bw + a.Z * bx,
                a.W * bz + a.X * by - a.Y * bx + a.Z * bw);
            var norm = Math.Sqrt(q.W * q.W + q.X * q.X + q.Y * q.Y + q.Z * q.Z);
            return new Quaternion(q.W / norm, q.X / norm, q.Y / norm, q.Z / norm);
        }

        private static double Sq(double value)
        {
            return value * value;
        }
    }
}
