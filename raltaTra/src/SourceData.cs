using System.Collections.Generic;

namespace raltaTra
{
    public struct Point2D
    {
        public double X;
        public double Y;

        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Point3D
    {
        public double X;
        public double Y;
        public double Z;

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// Rotation of a camera from its own frame into the ground frame; (1, 0, 0, 0) is none.
    /// </summary>
    public struct Quaternion
    {
        public double W;
        public double X;
        public double Y;
        public double Z;

        public Quaternion(double w, double x, double y, double z)
        {
            W = w;
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// What the solver adjusts to: intrinsic blocks and which camera uses which, image observations of ground points
    /// (centred image coordinates, Y up), the ground points, and the standard deviations of both.
    /// </summary>
    public sealed class SourceData
    {
        public sealed class SolverOptions
        {
            public int NThreads { get; set; } = 1;
            public bool CalibrateIntOrF { get; set; }
            public bool CalibrateIntOrPP { get; set; }
            public bool CalibrateIntOrDistortionK1 { get; set; }
            public bool CalibrateIntOrDistortionK2 { get; set; }
            public bool ExpCalibrateIntOrDistortionK3 { get; set; }
            public bool ExpCalibrateIntOrDistortionK4 { get; set; }
            public bool CalibrateIntOrAspect { get; set; }
            public bool CalibrateIntOrShear { get; set; }
        }

        public sealed class CameraIntOr
        {
            public double F { get; set; }
            public Point2D PrincipalPoint { get; set; }
            public double K1 { get; set; }
            public double K2 { get; set; }
            public double ExpK3 { get; set; }
            public double ExpK4 { get; set; }
            public double Aspect { get; set; }
            public double Shear { get; set; }
        }

        public sealed class Observation
        {
            public uint CameraId { get; set; }
            public uint PointId { get; set; }
            // A field, so that callers set its X and Y in place.
            public Point2D Coordinates;
        }

        public sealed class MetadataNames
        {
            public Dictionary<uint, string> CameraNames { get; set; }
            public Dictionary<uint, string> PointNames { get; set; }
        }

        public SolverOptions Options { get; } = new SolverOptions();
        public Dictionary<uint, CameraIntOr> CameraIntOrs { get; } = new Dictionary<uint, CameraIntOr>();
        public Dictionary<uint, uint> CameraToCameraIntOr { get; } = new Dictionary<uint, uint>();
        public MetadataNames Metadata { get; } = new MetadataNames();
        public List<Observation> Observations { get; } = new List<Observation>();
        public Dictionary<uint, Point3D> Gcps { get; } = new Dictionary<uint, Point3D>();
        public Point2D ObservationRStdev { get; set; }
        public Point3D GcpRStdev { get; set; }
    }

    /// <summary>
    /// Starting values of the unknowns, and the solver's result in the same shape.
    /// </summary>
    public sealed class Approximation
    {
        public sealed class CameraExtOr
        {
            public Point3D Position { get; set; }
            public Quaternion Rotation { get; set; }
        }

        public Dictionary<uint, SourceData.CameraIntOr> IntOrs { get; } = new Dictionary<uint, SourceData.CameraIntOr>();
        public Dictionary<uint, CameraExtOr> ExtOrs { get; } = new Dictionary<uint, CameraExtOr>();
        public Dictionary<uint, Point3D> Points { get; } = new Dictionary<uint, Point3D>();
    }
}
