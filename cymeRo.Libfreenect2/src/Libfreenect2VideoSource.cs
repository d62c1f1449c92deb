using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base;
using cymeRo.Base.Helpers;
using cymeRo.Base.VideoSource;
using libfreenect2Net;
using zalleLixDepthSensorCalibration;

namespace cymeRo.Libfreenect2
{
    /// <summary>
    /// A Kinect v2 opened through libfreenect2, with depth and colour at the sizes the wrapper gives.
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

                this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Initialized);
                return true;
            }
        }

        /// <summary>
        /// libfreenect2Net's Device holds no start call and no frame listener (that half of the wrapper
        /// is lost with its native calls), so no stream can be started.
        /// </summary>
        public bool StartStreaming()
        {
            this.statusAndError.SetError("libfreenect2 not available");
            return false;
        }

        public void StopStreaming()
        {
        }

        public void Deinit()
        {
            lock (this.syncRoot)
            {
                if (this.device != null)
                    this.device.Dispose();
                this.device = null;

                if (Status != VideoSourceStatus.Error)
                    this.statusAndError.SetNonErrorStatus(VideoSourceStatus.Ready);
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

        public double? GetHorizontalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            return null;
        }

        public double? GetVerticalFieldOfViewInDegrees(ChannelDescriptor channel)
        {
            return null;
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
        /// Null while not streaming, which this source never does.
        /// </summary>
        public IDepthToCameraSpaceTable DepthToCameraSpaceTable
        {
            get { return null; }
        }

        public IDepthToColorApproximation DepthToColorApproximation
        {
            get { return null; }
        }

        public void UpdateCoordinateMapping()
        {
        }
    }
}
