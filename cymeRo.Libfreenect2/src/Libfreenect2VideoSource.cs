using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using cytaRia.Imaging;
using libfreenect2Net;
using zalleLixDepthSensorCalibration;
using zalleLixMath;

namespace cymeRo.Libfreenect2
{
    /// <summary>
    /// A Kinect v2 opened through libfreenect2, with depth and colour at the sizes the wrapper gives:
    /// libfreenect2's undistorted float depth in 16-bit millimetres, its BGRX (or RGBX) colour in BGR.
    /// </summary>
    internal sealed class Libfreenect2VideoSource : IDepthSensor
    {
        public static readonly VideoDeviceModelInfo DeviceModel = new VideoDeviceModelInfo("Kinect v2", true, true);

        private static readonly VideoMode Mode = new VideoMode(
            30,
            new ChannelDescriptor(VideoFormat.Depth, new VideoResolution(Context.DepthFrameWidth, Context.DepthFrameHeight)),
            new ChannelDescriptor(VideoFormat.BitmapBgr24, new VideoResolution(Context.ColorFrameWidth, Context.ColorFrameHeight)));

        private readonly object syncRoot = new object();

        private readonly Context context;

        private readonly int deviceIndex;

        private readonly StatusAndErrorMessagePair<VideoSourceStatus> statusAndError;

        private Device device;

        private Registration registration;

        private IrCameraParams depthCamera;

        private ColorCameraParams colorCamera;

        private Frame undistortedDepth;

        private readonly byte[] depthBuffer = new byte[Context.DepthFrameWidth * Context.DepthFrameHeight * 2];

        private readonly byte[] colorBgrx = new byte[Context.ColorFrameWidth * Context.ColorFrameHeight * 4];

        private readonly byte[] colorBuffer = new byte[Context.ColorFrameWidth * Context.ColorFrameHeight * 3];

        private volatile bool isStreaming;

        private IDepthToCameraSpaceTable depthToCameraSpaceTable;

        private IDepthToColorApproximation depthToColorApproximation;

        public Libfreenect2VideoSource(Context context, int deviceIndex)
        {
            this.context = context;
            this.deviceIndex = deviceIndex;
            this.statusAndError = new StatusAndErrorMessagePair<VideoSourceStatus>(this, VideoSourceStatus.Error);
            this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Ready);
        }

        public IEnumerable<VideoMode> SupportedModes
        {
            get { return new[] { Mode }; }
        }

        public VideoMode DefaultMode
        {
            get { return Mode; }
        }

        public VideoMode CurrentMode
        {
            get { return this.device != null ? Mode : null; }
        }

        /// <summary>
        /// Opens the device of this index; a device libfreenect2 can't open leaves the source in Error.
        /// </summary>
        public bool Init(VideoMode mode)
        {
            lock (this.syncRoot)
            {
                if (mode != Mode)
                    return false;

                try
                {
                    this.device = this.device ?? this.context.OpenDevice(this.deviceIndex);
                }
                catch (Exception exc)
                {
                    this.statusAndError.SetError(exc);
                    return false;
                }

                if (this.device == null)
                {
                    this.statusAndError.SetError("libfreenect2 can't open device " + this.deviceIndex);
                    return false;
                }

                this.depthCamera = this.device.GetIrCameraParams();
                this.colorCamera = this.device.GetColorCameraParams();
                this.registration = this.registration ?? new Registration(this.depthCamera, this.colorCamera);
                this.undistortedDepth = this.undistortedDepth ?? new Frame(Context.DepthFrameWidth, Context.DepthFrameHeight, FrameDataFormat.Float);

                this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Initialized);
                return true;
            }
        }

        /// <summary>
        /// The frames come on libfreenect2's threads and are raised there.
        /// </summary>
        public bool StartStreaming()
        {
            lock (this.syncRoot)
            {
                if (this.device == null)
                    return false;

                this.isStreaming = true;
                this.device.SetColorFrameListener(OnColorFrame);
                this.device.SetIrAndDepthFrameListener(OnIrOrDepthFrame);
                if (!this.device.Start())
                {
                    this.isStreaming = false;
                    this.statusAndError.SetError("libfreenect2 can't start device " + this.deviceIndex);
                    return false;
                }

                this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Streaming);
                return true;
            }
        }

        /// <summary>
        /// Once the device is stopped no listener runs, so the listeners can go.
        /// </summary>
        public void StopStreaming()
        {
            lock (this.syncRoot)
            {
                this.isStreaming = false;
                if (this.device == null)
                    return;

                this.device.Stop();
                this.device.SetColorFrameListener(null);
                this.device.SetIrAndDepthFrameListener(null);

                if (Status == VideoSourceStatus.Streaming)
                    this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Initialized);
            }
        }

        public void Deinit()
        {
            StopStreaming();

            lock (this.syncRoot)
            {
                if (this.device != null)
                {
                    this.device.Close();
                    this.device.Dispose();
                }
                this.device = null;

                if (this.registration != null)
                    this.registration.Dispose();
                this.registration = null;

                if (this.undistortedDepth != null)
                    this.undistortedDepth.Dispose();
                this.undistortedDepth = null;

                if (Status != VideoSourceStatus.Error)
                    this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Ready);
            }
        }

        /// <summary>
        /// Depth frames are undistorted, as the camera-space table and the mapping to colour take
        /// them; IR frames are dropped.
        /// </summary>
        private unsafe void OnIrOrDepthFrame(FrameType type, Frame frame)
        {
            using (frame)
            {
                var handler = PrimaryFrameReady;
                if (type != FrameType.Depth || !this.isStreaming || handler == null)
                    return;

                this.registration.UndistortDepth(frame, this.undistortedDepth);
                var millimeters = (float*)this.undistortedDepth.Data;
                fixed (byte* buffer = this.depthBuffer)
                {
                    for (int i = 0; i < this.depthBuffer.Length / 2; i++)
                        ((ushort*)buffer)[i] = (ushort)millimeters[i];
                }

                handler(this, new FrameReadyArgs(this.depthBuffer, Mode.PrimaryChannelDescriptor.Resolution, VideoFormat.Depth, (long)frame.TimeStamp.TotalMilliseconds, frame.Sequence));
            }
        }

        private void OnColorFrame(FrameType type, Frame frame)
        {
            using (frame)
            {
                var handler = SecondaryFrameReady;
                if (!this.isStreaming || handler == null)
                    return;

                Marshal.Copy(frame.Data, this.colorBgrx, 0, this.colorBgrx.Length);
                if (frame.DataFormat == FrameDataFormat.Rgbx)
                    ImageConverters.RgbToBgr(this.colorBgrx, 4, this.colorBgrx.Length / 4, this.colorBuffer, 3);
                else
                    ImageConverters.BgrToBgr(this.colorBgrx, 4, this.colorBgrx.Length / 4, this.colorBuffer, 3);

                handler(this, new FrameReadyArgs(this.colorBuffer, Mode.SecondaryChannelDescriptor.Resolution, VideoFormat.BitmapBgr24, (long)frame.TimeStamp.TotalMilliseconds, frame.Sequence));
            }
        }

        public event EventHandler<FrameReadyArgs> PrimaryFrameReady;

        public event EventHandler<FrameReadyArgs> SecondaryFrameReady;

        public VideoSourceStatus Status
        {
            get { return this.statusAndError.Status; }
        }

        public string ErrorMessage
        {
            get { return this.statusAndError.ErrorMessage; }
        }

        public event EventHandler StatusChanged
        {
            add { this.statusAndError.Changed += value; }
            remove { this.statusAndError.Changed -= value; }
        }

        public string ModelName
        {
            get { return DeviceModel.Name; }
        }

        public string ModelImageResourceName
        {
            get { return DeviceModel.ImageResourceName; }
        }

        public string DevicePath
        {
            get { return "libfreenect2:" + this.deviceIndex; }
        }

        public IEnumerable<IProperty> AllProperties
        {
            get { return Enumerable.Empty<IProperty>(); }
        }

        public bool SetProperty(IProperty property, object value)
        {
            return false;
        }

        public object GetProperty(IProperty property)
        {
            return null;
        }

        public bool IsPropertyEnabled(IProperty property)
        {
            return false;
        }

        /// <summary>
        /// From the opened device's camera parameters; null before.
        /// </summary>
        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            lock (this.syncRoot)
            {
                if (this.device == null)
                    return null;
                return channel.IsDepth ? FieldOfView(Context.DepthFrameWidth, this.depthCamera.Fx) : FieldOfView(Context.ColorFrameWidth, this.colorCamera.Fx);
            }
        }

        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            lock (this.syncRoot)
            {
                if (this.device == null)
                    return null;
                return channel.IsDepth ? FieldOfView(Context.DepthFrameHeight, this.depthCamera.Fy) : FieldOfView(Context.ColorFrameHeight, this.colorCamera.Fy);
            }
        }

        private static double FieldOfView(int pixels, float focalLength)
        {
            return 2 * Math.Atan(pixels / 2.0 / focalLength) * 180 / Math.PI;
        }

        public bool HasBuiltInPropertyDialog
        {
            get { return false; }
        }

        public bool ShowBuiltInPropertyDialog(IntPtr hwndOwner, int x, int y)
        {
            return false;
        }

        public bool RequiresSoloBackgroundEvaluation
        {
            get { return false; }
        }

        /// <summary>
        /// Null till UpdateCoordinateMapping has run on the opened device.
        /// </summary>
        public IDepthToCameraSpaceTable DepthToCameraSpaceTable
        {
            get { lock (this.syncRoot) return this.depthToCameraSpaceTable; }
        }

        public IDepthToColorApproximation DepthToColorApproximation
        {
            get { lock (this.syncRoot) return this.depthToColorApproximation; }
        }

        /// <summary>
        /// The table by the depth camera's pinhole, as libfreenect2's getPointXYZ takes an undistorted
        /// depth frame (y turned up); the approximation fitted to the registration's mapping, as cymeRo.KinectSdkLegacy fits
        /// it to the Kinect SDK's.
        /// </summary>
        public void UpdateCoordinateMapping()
        {
            lock (this.syncRoot)
            {
                if (this.registration == null)
                    return;

                int width = Context.DepthFrameWidth, height = Context.DepthFrameHeight;
                var table = new Vector2d[width * height];
                for (int i = 0; i < table.Length; i++)
                    table[i] = new Vector2d((i % width + 0.5 - this.depthCamera.Cx) / this.depthCamera.Fx, (this.depthCamera.Cy - i / width - 0.5) / this.depthCamera.Fy);
                this.depthToCameraSpaceTable = new DepthToCameraSpaceTable(width, height, table);

                this.depthToColorApproximation = new DepthToColorApproximator(
                    new SensorCameraInfo(width, height),
                    new SensorCameraInfo(Context.ColorFrameWidth, Context.ColorFrameHeight),
                    new RegistrationMapper(this.registration)).Approximate(1800, 500, 1800, 20, 5, 5);
            }
        }

        private sealed class RegistrationMapper : IDepthToColorMapper
        {
            private readonly Registration registration;

            public RegistrationMapper(Registration registration)
            {
                this.registration = registration;
            }

            public bool Map(int depthX, int depthY, short depthInMm, out int colorX, out int colorY)
            {
                this.registration.Apply(depthX, depthY, depthInMm, out float x, out float y);
                colorX = (int)Math.Round(x);
                colorY = (int)Math.Round(y);
                return true;
            }
        }
    }
}
