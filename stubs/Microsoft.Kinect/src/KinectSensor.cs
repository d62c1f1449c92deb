// Stand-in for KinectSensor, KinectSensorCollection and the sensor status types of the Kinect for Windows SDK
// (Microsoft.Kinect). SDK v1.x and v2.0 both name their assembly and namespace Microsoft.Kinect and only one can sit
// beside the exe, so this one class carries the members both parts call. The device is simulated: like a machine
// without a Kinect there is none until SimulatedKinect.Connected is set; then it streams generated frames.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Kinect
{
    /// <summary>
    /// The one simulated sensor. v1 lists it in KinectSensors once it has been connected and streams through Start
    /// and the enabled streams; v2 hands it out by GetDefault and streams through Open and the frame readers.
    /// </summary>
    public sealed class KinectSensor
    {
        internal const int FrameIntervalMs = 33;

        private static readonly KinectSensor sensor = new KinectSensor();
        private static readonly List<KinectSensor> knownSensors = new List<KinectSensor>();

        private readonly object syncRoot = new object();
        private readonly List<IFrameReader> readers = new List<IFrameReader>();
        private Task eventChain = Task.FromResult(0);
        private Thread frameThread;
        private bool connected;
        private bool isRunning;
        private bool isOpen;
        private long frameNumber;

        private KinectSensor()
        {
            ColorStream = new ColorImageStream();
            DepthStream = new DepthImageStream();
            ColorFrameSource = new ColorFrameSource(this);
            DepthFrameSource = new DepthFrameSource();
            CoordinateMapper = new CoordinateMapper();
        }

        public static KinectSensorCollection KinectSensors { get; } = new KinectSensorCollection(knownSensors);

        public static KinectSensor GetDefault() => sensor;

        public string DeviceConnectionId => @"USB\VID_045E&PID_02C2\SIMULATED";

        public string UniqueKinectId => "SIMULATED";

        public CoordinateMapper CoordinateMapper { get; }

        #region SDK v1.x

        public KinectStatus Status
        {
            get { lock (syncRoot) return connected ? KinectStatus.Connected : KinectStatus.Disconnected; }
        }

        public bool IsRunning
        {
            get { lock (syncRoot) return isRunning; }
        }

        public int ElevationAngle { get; set; }

        public ColorImageStream ColorStream { get; }

        public DepthImageStream DepthStream { get; }

        public event EventHandler<DepthImageFrameReadyEventArgs> DepthFrameReady;

        public event EventHandler<ColorImageFrameReadyEventArgs> ColorFrameReady;

        public void Start()
        {
            lock (syncRoot)
            {
                isRunning = true;
                EnsureFrameThread();
            }
        }

        public void Stop()
        {
            lock (syncRoot)
                isRunning = false;
        }

        #endregion

        #region SDK v2.0

        public bool IsOpen
        {
            get { lock (syncRoot) return isOpen; }
        }

        public bool IsAvailable
        {
            get { lock (syncRoot) return isOpen && connected; }
        }

        public event EventHandler<IsAvailableChangedEventArgs> IsAvailableChanged;

        public ColorFrameSource ColorFrameSource { get; }

        public DepthFrameSource DepthFrameSource { get; }

        public void Open()
        {
            ChangeAvailability(() =>
            {
                isOpen = true;
                EnsureFrameThread();
            });
        }

        public void Close()
        {
            ChangeAvailability(() => isOpen = false);
        }

        public MultiSourceFrameReader OpenMultiSourceFrameReader(FrameSourceTypes enabledFrameSourceTypes)
        {
            return AddReader(new MultiSourceFrameReader(this, enabledFrameSourceTypes));
        }

        #endregion

        internal T AddReader<T>(T reader) where T : IFrameReader
        {
            lock (syncRoot)
                readers.Add(reader);
            return reader;
        }

        internal void RemoveReader(IFrameReader reader)
        {
            lock (syncRoot)
                readers.Remove(reader);
        }

        internal void SetConnected(bool value)
        {
            ChangeAvailability(() =>
            {
                connected = value;
                if (value && !knownSensors.Contains(this))
                    knownSensors.Add(this);
            });
            KinectSensors.RaiseStatusChanged(this);
        }

        /// <summary>
        /// As the SDK does, a change of IsAvailable is told on another thread, in order, with the value it has then.
        /// </summary>
        private void ChangeAvailability(Action change)
        {
            lock (syncRoot)
            {
                bool wasAvailable = isOpen && connected;
                change();
                bool isAvailable = isOpen && connected;
                if (wasAvailable != isAvailable)
                    eventChain = eventChain.ContinueWith(_ => IsAvailableChanged?.Invoke(this, new IsAvailableChangedEventArgs(IsAvailable)));
            }
        }

        private void EnsureFrameThread()
        {
            if (frameThread != null)
                return;
            frameThread = new Thread(FrameLoop) { IsBackground = true, Name = "Simulated Kinect frames" };
            frameThread.Start();
        }

        /// <summary>
        /// One frame of every started stream and open reader per interval, while the device is connected; the thread
        /// ends when the sensor is neither started (v1) nor open (v2).
        /// </summary>
        private void FrameLoop()
        {
            while (true)
            {
                Thread.Sleep(FrameIntervalMs);
                long n;
                bool v1Streaming, v2Streaming;
                IFrameReader[] openReaders;
                lock (syncRoot)
                {
                    if (!isRunning && !isOpen)
                    {
                        frameThread = null;
                        return;
                    }
                    n = ++frameNumber;
                    v1Streaming = isRunning && connected;
                    v2Streaming = isOpen && connected;
                    openReaders = readers.ToArray();
                }

                if (v1Streaming && DepthStream.IsEnabled)
                    DepthFrameReady?.Invoke(this, new DepthImageFrameReadyEventArgs(new DepthImageFrame(DepthStream.Format, n)));
                if (v1Streaming && ColorStream.IsEnabled)
                    ColorFrameReady?.Invoke(this, new ColorImageFrameReadyEventArgs(new ColorImageFrame(ColorStream.Format, n)));
                if (v2Streaming)
                    foreach (var reader in openReaders)
                        reader.Raise(n);
            }
        }
    }

    public sealed class KinectSensorCollection : ReadOnlyCollection<KinectSensor>
    {
        internal KinectSensorCollection(IList<KinectSensor> list) : base(list)
        {
        }

        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        internal void RaiseStatusChanged(KinectSensor sensor)
        {
            StatusChanged?.Invoke(this, new StatusChangedEventArgs(sensor));
        }
    }

    public enum KinectStatus
    {
        Disconnected,
        Connected,
        Initializing,
        Error,
        NotPowered,
        NotReady,
        DeviceNotGenuine,
        DeviceNotSupported,
        InsufficientBandwidth,
    }

    public sealed class StatusChangedEventArgs : EventArgs
    {
        internal StatusChangedEventArgs(KinectSensor sensor)
        {
            Sensor = sensor;
        }

        public KinectSensor Sensor { get; }
    }

    public sealed class IsAvailableChangedEventArgs : EventArgs
    {
        internal IsAvailableChangedEventArgs(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; }
    }

    /// <summary>
    /// Not part of the SDK: plugs the simulated sensor in or out. Unplugged (the start) is a machine without a Kinect.
    /// </summary>
    public static class SimulatedKinect
    {
        public static bool Connected
        {
            get { return KinectSensor.GetDefault().Status == KinectStatus.Connected; }
            set { KinectSensor.GetDefault().SetConnected(value); }
        }
    }
}
