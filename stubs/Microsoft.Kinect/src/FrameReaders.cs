// Stand-in for the frame sources, readers, frames and bodies of the Kinect for Windows SDK v2.0 (Microsoft.Kinect):
// only the members cymeRo.KinectSdkLegacy calls. The frames come from the simulated sensor (see KinectSensor.cs); it tracks one body.
using System;
using System.Collections.Generic;

namespace Microsoft.Kinect
{
    [Flags]
    public enum FrameSourceTypes
    {
        Depth = 8,
        Body = 32,
    }

    public enum TrackingState
    {
        NotTracked,
        Inferred,
        Tracked,
    }

    /// <summary>
    /// cymeRo.KinectSdkLegacy passes hand states and confidences on without naming a value; the simulated body leaves them at 0.
    /// </summary>
    public enum HandState
    {
    }

    public enum TrackingConfidence
    {
    }

    /// <summary>
    /// cymeRo.KinectSdkLegacy names only the root and takes the other 24 joints by number (0 to 24).
    /// </summary>
    public enum JointType
    {
        SpineBase = 0,
    }

    public sealed class FrameDescription
    {
        internal static readonly FrameDescription Depth = new FrameDescription(512, 424, 70.6f, 60f);
        internal static readonly FrameDescription Color = new FrameDescription(1920, 1080, 84.1f, 53.8f);

        private FrameDescription(int width, int height, float horizontalFieldOfView, float verticalFieldOfView)
        {
            Width = width;
            Height = height;
            HorizontalFieldOfView = horizontalFieldOfView;
            VerticalFieldOfView = verticalFieldOfView;
        }

        public int Width { get; }
        public int Height { get; }
        public uint LengthInPixels => (uint)(Width * Height);

        /// <summary>
        /// Depth is 16 bits a pixel and the raw colour YUY2, also 16 bits a pixel.
        /// </summary>
        public uint BytesPerPixel => 2;

        public float HorizontalFieldOfView { get; }
        public float VerticalFieldOfView { get; }
    }

    public sealed class DepthFrameSource
    {
        public FrameDescription FrameDescription => FrameDescription.Depth;
    }

    public sealed class ColorFrameSource
    {
        private readonly KinectSensor sensor;

        internal ColorFrameSource(KinectSensor sensor)
        {
            this.sensor = sensor;
        }

        public FrameDescription FrameDescription => FrameDescription.Color;

        public ColorFrameReader OpenReader() => sensor.AddReader(new ColorFrameReader(sensor));
    }

    internal interface IFrameReader
    {
        void Raise(long frameNumber);
    }

    public sealed class ColorFrameReader : IFrameReader, IDisposable
    {
        private readonly KinectSensor sensor;

        internal ColorFrameReader(KinectSensor sensor)
        {
            this.sensor = sensor;
        }

        public event EventHandler<ColorFrameArrivedEventArgs> FrameArrived;

        void IFrameReader.Raise(long frameNumber)
        {
            FrameArrived?.Invoke(this, new ColorFrameArrivedEventArgs(new ColorFrameReference(frameNumber)));
        }

        public void Dispose() => sensor.RemoveReader(this);
    }

    public sealed class ColorFrameArrivedEventArgs : EventArgs
    {
        internal ColorFrameArrivedEventArgs(ColorFrameReference frameReference)
        {
            FrameReference = frameReference;
        }

        public ColorFrameReference FrameReference { get; }
    }

    public sealed class ColorFrameReference
    {
        private readonly long frameNumber;

        internal ColorFrameReference(long frameNumber)
        {
            this.frameNumber = frameNumber;
        }

        public TimeSpan RelativeTime => TimeSpan.FromMilliseconds(frameNumber * KinectSensor.FrameIntervalMs);

        public ColorFrame AcquireFrame() => new ColorFrame(frameNumber);
    }

    public sealed class ColorFrame : IDisposable
    {
        private readonly long frameNumber;

        internal ColorFrame(long frameNumber)
        {
            this.frameNumber = frameNumber;
        }

        public ColorImageFormat RawColorImageFormat => ColorImageFormat.Yuy2;

        public FrameDescription FrameDescription => FrameDescription.Color;

        /// <summary>
        /// YUY2: each pixel pair is Y0 U Y1 V (BT.601).
        /// </summary>
        public void CopyRawFrameDataToIntPtr(IntPtr buffer, uint size)
        {
            int width = FrameDescription.Width;
            var row = new byte[width * 2];
            for (int x = 0; x < width; x++)
            {
                byte[] rgb = SimulatedFrames.Rgb(x, width, frameNumber);
                double r = rgb[0], g = rgb[1], b = rgb[2];
                row[x * 2] = (byte)(0.299 * r + 0.587 * g + 0.114 * b);
                row[x * 2 + 1] = (byte)(x % 2 == 0 ? 128 - 0.169 * r - 0.331 * g + 0.5 * b : 128 + 0.5 * r - 0.419 * g - 0.081 * b);
            }
            SimulatedFrames.CopyRows(row, row, buffer, size);
        }

        public void Dispose()
        {
        }
    }

    public sealed class MultiSourceFrameReader : IFrameReader, IDisposable
    {
        private readonly KinectSensor sensor;
        private readonly FrameSourceTypes types;

        internal MultiSourceFrameReader(KinectSensor sensor, FrameSourceTypes types)
        {
            this.sensor = sensor;
            this.types = types;
        }

        public event EventHandler<MultiSourceFrameArrivedEventArgs> MultiSourceFrameArrived;

        void IFrameReader.Raise(long frameNumber)
        {
            var frame = new MultiSourceFrame(types, frameNumber);
            MultiSourceFrameArrived?.Invoke(this, new MultiSourceFrameArrivedEventArgs(new MultiSourceFrameReference(frame)));
        }

        public void Dispose() => sensor.RemoveReader(this);
    }

    public sealed class MultiSourceFrameArrivedEventArgs : EventArgs
    {
        internal MultiSourceFrameArrivedEventArgs(MultiSourceFrameReference frameReference)
        {
            FrameReference = frameReference;
        }

        public MultiSourceFrameReference FrameReference { get; }
    }

    public sealed class MultiSourceFrameReference
    {
        private readonly MultiSourceFrame frame;

        internal MultiSourceFrameReference(MultiSourceFrame frame)
        {
            this.frame = frame;
        }

        public MultiSourceFrame AcquireFrame() => frame;
    }

    /// <summary>
    /// Holds a reference for each source type the reader was opened with, null for the others.
    /// </summary>
    public sealed class MultiSourceFrame
    {
        internal MultiSourceFrame(FrameSourceTypes types, long frameNumber)
        {
            if ((types & FrameSourceTypes.Depth) != 0)
                DepthFrameReference = new DepthFrameReference(frameNumber);
            if ((types & FrameSourceTypes.Body) != 0)
                BodyFrameReference = new BodyFrameReference(frameNumber);
        }

        public DepthFrameReference DepthFrameReference { get; }

        public BodyFrameReference BodyFrameReference { get; }
    }

    public sealed class DepthFrameReference
    {
        private readonly long frameNumber;

        internal DepthFrameReference(long frameNumber)
        {
            this.frameNumber = frameNumber;
        }

        public TimeSpan RelativeTime => TimeSpan.FromMilliseconds(frameNumber * KinectSensor.FrameIntervalMs);

        public DepthFrame AcquireFrame() => new DepthFrame(frameNumber);
    }

    public sealed class DepthFrame : IDisposable
    {
        private readonly long frameNumber;

        internal DepthFrame(long frameNumber)
        {
            this.frameNumber = frameNumber;
        }

        public FrameDescription FrameDescription => FrameDescription.Depth;

        /// <summary>
        /// Depth in millimetres, 16 bits a pixel.
        /// </summary>
        public void CopyFrameDataToIntPtr(IntPtr frameData, uint size)
        {
            int width = FrameDescription.Width;
            var row = new byte[width * 2];
            for (int x = 0; x < width; x++)
                BitConverter.GetBytes((ushort)SimulatedFrames.Depth(x, width, frameNumber)).CopyTo(row, x * 2);
            SimulatedFrames.CopyRows(row, row, frameData, size);
        }

        public void Dispose()
        {
        }
    }

    public sealed class BodyFrameReference
    {
        private readonly long frameNumber;

        internal BodyFrameReference(long frameNumber)
        {
            this.frameNumber = frameNumber;
        }

        public BodyFrame AcquireFrame() => new BodyFrame(frameNumber);
    }

    public sealed class BodyFrame : IDisposable
    {
        private readonly long frameNumber;

        internal BodyFrame(long frameNumber)
        {
            this.frameNumber = frameNumber;
        }

        /// <summary>
        /// Six slots, as the SDK; the first holds the tracked body.
        /// </summary>
        public int BodyCount => 6;

        /// <summary>
        /// The floor lies 0.8 m below the sensor.
        /// </summary>
        public Vector4 FloorClipPlane => new Vector4 { Y = 1, W = 0.8f };

        /// <summary>
        /// As the SDK, fills null slots with new bodies and refreshes the others.
        /// </summary>
        public void GetAndRefreshBodyData(IList<Body> bodies)
        {
            for (int i = 0; i < bodies.Count; i++)
            {
                if (bodies[i] == null)
                    bodies[i] = new Body();
                bodies[i].Refresh(i == 0, frameNumber);
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class Body
    {
        /// <summary>
        /// A person in a T-pose 2.5 m in front of the sensor, feet on the floor: x, y, z in metres for each joint in
        /// the SDK's joint order (SpineBase, SpineMid, Neck, Head, the left arm from shoulder to hand, the right arm,
        /// the left leg from hip to foot, the right leg, SpineShoulder, then tip and thumb of the left and right
        /// hands). The person's left is the sensor's right, negative x.
        /// </summary>
        private static readonly float[] TPose =
        {
            0, 0.12f, 0, 0, 0.42f, 0, 0, 0.72f, 0, 0, 0.85f, 0,
            -0.18f, 0.64f, 0, -0.45f, 0.64f, 0, -0.70f, 0.64f, 0, -0.78f, 0.64f, 0,
            0.18f, 0.64f, 0, 0.45f, 0.64f, 0, 0.70f, 0.64f, 0, 0.78f, 0.64f, 0,
            -0.09f, 0.08f, 0, -0.10f, -0.32f, 0, -0.10f, -0.72f, 0, -0.10f, -0.76f, -0.10f,
            0.09f, 0.08f, 0, 0.10f, -0.32f, 0, 0.10f, -0.72f, 0, 0.10f, -0.76f, -0.10f,
            0, 0.64f, 0,
            -0.86f, 0.64f, 0, -0.80f, 0.67f, 0, 0.86f, 0.64f, 0, 0.80f, 0.67f, 0,
        };

        internal Body()
        {
        }

        public bool IsTracked { get; private set; }
        public ulong TrackingId { get; private set; }
        public HandState HandLeftState => default(HandState);
        public TrackingConfidence HandLeftConfidence => default(TrackingConfidence);
        public HandState HandRightState => default(HandState);
        public TrackingConfidence HandRightConfidence => default(TrackingConfidence);
        public IReadOnlyDictionary<JointType, Joint> Joints { get; private set; }
        public IReadOnlyDictionary<JointType, JointOrientation> JointOrientations { get; private set; }

        /// <summary>
        /// The tracked body sways 5 cm from side to side; an untracked one has its joints at the origin.
        /// </summary>
        internal void Refresh(bool tracked, long frameNumber)
        {
            IsTracked = tracked;
            TrackingId = tracked ? 1UL : 0UL;
            float sway = tracked ? 0.05f * (float)Math.Sin(frameNumber / 15.0) : 0;
            var joints = new Dictionary<JointType, Joint>();
            var orientations = new Dictionary<JointType, JointOrientation>();
            for (int i = 0; i < TPose.Length / 3; i++)
            {
                var position = tracked
                    ? new CameraSpacePoint { X = TPose[i * 3] + sway, Y = TPose[i * 3 + 1], Z = 2.5f + TPose[i * 3 + 2] }
                    : default(CameraSpacePoint);
                joints[(JointType)i] = new Joint
                {
                    JointType = (JointType)i,
                    Position = position,
                    TrackingState = tracked ? TrackingState.Tracked : TrackingState.NotTracked,
                };
                orientations[(JointType)i] = new JointOrientation { Orientation = new Vector4 { W = tracked ? 1 : 0 } };
            }
            Joints = joints;
            JointOrientations = orientations;
        }
    }

    public struct Joint
    {
        public JointType JointType;
        public CameraSpacePoint Position;
        public TrackingState TrackingState;
    }

    public struct JointOrientation
    {
        public Vector4 Orientation;
    }

    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;
    }

    public struct CameraSpacePoint
    {
        public float X;
        public float Y;
        public float Z;
    }

    public struct DepthSpacePoint
    {
        public float X;
        public float Y;
    }

    public struct ColorSpacePoint
    {
        public float X;
        public float Y;
    }

    public struct PointF
    {
        public float X;
        public float Y;
    }
}
