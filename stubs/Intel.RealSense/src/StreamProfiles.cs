// Stand-in for the Intel RealSense SDK 2 .NET wrapper's stream profiles and calibration structs: only the members
// cymeRo.RealSense2 calls. The simulated sensors have distortion-free pinhole intrinsics and an unrotated 15 mm depth-to-colour
// baseline.
namespace Intel.RealSense
{
    public class StreamProfile
    {
        internal StreamProfile(Stream stream, Format format, int framerate, bool isDefault, float offsetX)
        {
            Stream = stream;
            Format = format;
            Framerate = framerate;
            IsDefault = isDefault;
            OffsetX = offsetX;
        }

        public Stream Stream { get; }
        public Format Format { get; }
        public int Framerate { get; }
        public bool IsDefault { get; }

        internal float OffsetX { get; }

        public T As<T>() where T : StreamProfile => this as T;

        public Extrinsics GetExtrinsicsTo(StreamProfile other)
        {
            return new Extrinsics
            {
                rotation = new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 },
                translation = new float[] { other.OffsetX - OffsetX, 0, 0 },
            };
        }
    }

    public class VideoStreamProfile : StreamProfile
    {
        private readonly float focalPerWidth;

        internal VideoStreamProfile(Stream stream, Format format, int framerate, int width, int height, bool isDefault,
            float focalPerWidth, float offsetX) : base(stream, format, framerate, isDefault, offsetX)
        {
            Width = width;
            Height = height;
            this.focalPerWidth = focalPerWidth;
        }

        public int Width { get; }
        public int Height { get; }

        public Intrinsics GetIntrinsics()
        {
            return new Intrinsics
            {
                width = Width,
                height = Height,
                ppx = (Width - 1) / 2f,
                ppy = (Height - 1) / 2f,
                fx = focalPerWidth * Width,
                fy = focalPerWidth * Width,
                model = Distortion.None,
                coeffs = new float[5],
            };
        }
    }

    public struct Intrinsics
    {
        public int width;
        public int height;
        public float ppx;
        public float ppy;
        public float fx;
        public float fy;
        public Distortion model;
        public float[] coeffs;
    }

    public struct Extrinsics
    {
        /// <summary>Column-major 3x3 rotation.</summary>
        public float[] rotation;
        /// <summary>Translation in metres.</summary>
        public float[] translation;
    }
}
