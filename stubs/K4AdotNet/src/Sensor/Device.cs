// Stand-in: replaces Device, DeviceConfiguration and the colour-control enums of K4AdotNet (the Azure Kinect Sensor
// SDK wrapper, which no registry serves). The device is simulated: one device (index 0) that, like a real one, only
// one handle can hold open at a time. Its frames are generated: a depth gradient that moves from frame to frame and
// a colour pattern (encoded as JPEG for MJPG). Its colour controls keep the values they are set to. Only the members
// the files call.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SystemImageFormat = System.Drawing.Imaging.ImageFormat;

namespace K4AdotNet.Sensor
{
    public enum ColorControlCommand
    {
        ExposureTimeAbsolute = 0,
        Brightness = 2,
        Contrast = 3,
        Saturation = 4,
        Sharpness = 5,
        WhiteBalance = 6,
        Gain = 8,
        PowerLineFrequency = 9,
    }

    public enum ColorControlMode
    {
        Auto = 0,
        Manual,
    }

    public struct DeviceConfiguration
    {
        public ImageFormat ColorFormat;
        public ColorResolution ColorResolution;
        public DepthMode DepthMode;
        public FrameRate CameraFps;
        public bool SynchronizedImagesOnly;
        public WiredSyncMode WiredSyncMode;
        public Microseconds32 SubordinateDelayOffMaster;

        public static readonly DeviceConfiguration DisableAll = new DeviceConfiguration { ColorFormat = ImageFormat.ColorMjpg, CameraFps = FrameRate.Thirty };
    }

    public sealed class Device : IDisposable
    {
        private static readonly object openLock = new object();
        private static bool simulatedDeviceOpen;

        /// <summary>Capabilities of each colour control: supports auto, min, max, step, default, default mode.</summary>
        private static readonly (ColorControlCommand Command, bool SupportsAuto, int Min, int Max, int Step, int Default, ColorControlMode DefaultMode)[] controls =
        {
            (ColorControlCommand.ExposureTimeAbsolute, true, 500, 133330, 100, 16670, ColorControlMode.Auto),
            (ColorControlCommand.Brightness, false, 0, 255, 1, 128, ColorControlMode.Manual),
            (ColorControlCommand.Contrast, false, 0, 10, 1, 5, ColorControlMode.Manual),
            (ColorControlCommand.Saturation, false, 0, 63, 1, 32, ColorControlMode.Manual),
            (ColorControlCommand.Sharpness, false, 0, 4, 1, 2, ColorControlMode.Manual),
            (ColorControlCommand.WhiteBalance, true, 2500, 12500, 10, 4500, ColorControlMode.Auto),
            (ColorControlCommand.Gain, false, 0, 255, 1, 0, ColorControlMode.Manual),
            (ColorControlCommand.PowerLineFrequency, false, 1, 2, 1, 2, ColorControlMode.Manual),
        };

        private readonly ColorControlMode[] controlModes = new ColorControlMode[controls.Length];
        private readonly int[] controlValues = new int[controls.Length];
        private DeviceConfiguration? configuration;
        private Stopwatch streamClock;
        private long lastFrame;

        private Device(int deviceIndex)
        {
            DeviceIndex = deviceIndex;
            for (var i = 0; i < controls.Length; i++)
            {
                controlModes[i] = controls[i].DefaultMode;
                controlValues[i] = controls[i].Default;
            }
        }

        public static int InstalledCount => 1;

        public static bool TryOpen(out Device device, int index = 0)
        {
            lock (openLock)
            {
                device = index == 0 && !simulatedDeviceOpen ? new Device(index) : null;
                simulatedDeviceOpen |= device != null;
                return device != null;
            }
        }

        public int DeviceIndex { get; }
        public string SerialNumber => "000000000001";
        public bool IsDisposed { get; private set; }
        public bool IsConnected => !IsDisposed;

        public void Dispose()
        {
            lock (openLock)
            {
                if (!IsDisposed)
                    simulatedDeviceOpen = false;
                IsDisposed = true;
            }
        }

        public void GetCalibration(DepthMode depthMode, ColorResolution colorResolution, out Calibration calibration)
        {
            CheckNotDisposed();
            Calibration.CreateDummy(depthMode, colorResolution, out calibration);
        }

        public void StartCameras(DeviceConfiguration config)
        {
            CheckNotDisposed();
            if (configuration != null)
                throw new InvalidOperationException("Cameras are already started.");
            if (!config.DepthMode.IsCompatibleWith(config.CameraFps)
                || (config.ColorResolution != ColorResolution.Off && config.ColorFormat != ImageFormat.ColorMjpg && config.ColorFormat != ImageFormat.ColorBgra32))
                throw new ArgumentException("Invalid configuration.", nameof(config));
            configuration = config;
            streamClock = Stopwatch.StartNew();
            lastFrame = -1;
        }

        public void StopCameras()
        {
            configuration = null;
        }

        /// <summary>Gives the next frame once its time (by the configured frame rate) has come; never waits.</summary>
        public bool TryGetCapture(out Capture capture, Timeout timeout = default)
        {
            CheckNotDisposed();
            if (configuration == null)
                throw new InvalidOperationException("Cameras are not started.");
            var config = configuration.Value;
            var periodUsec = 1000000L / config.CameraFps.ToNumberHz();
            var frame = streamClock.ElapsedTicks * 1000000L / Stopwatch.Frequency / periodUsec;
            if (frame <= lastFrame)
            {
                capture = null;
                return false;
            }
            lastFrame = frame;
            // Device time starts one period after the cameras start.
            var deviceTime = new Microseconds64((frame + 1) * periodUsec);
            var systemTime = new Nanoseconds64(Stopwatch.GetTimestamp() * 1000000000L / Stopwatch.Frequency);
            capture = new Capture(
                config.DepthMode == DepthMode.Off ? null : DepthFrame(config.DepthMode, (int)frame, deviceTime, systemTime),
                config.ColorResolution == ColorResolution.Off ? null : ColorFrame(config, (int)frame, deviceTime, systemTime));
            return true;
        }

        private static Image DepthFrame(DepthMode depthMode, int frame, Microseconds64 deviceTime, Nanoseconds64 systemTime)
        {
            int width = depthMode.WidthPixels(), height = depthMode.HeightPixels();
            var depth = new short[width * height];
            for (int y = 0, i = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    depth[i++] = (short)(500 + (x + y + 8 * frame) % 1024 * 4);
            var image = new Image(ImageFormat.Depth16, width, height, depth.Length * 2, deviceTime, systemTime);
            image.FillFrom(depth);
            return image;
        }

        private static Image ColorFrame(DeviceConfiguration config, int frame, Microseconds64 deviceTime, Nanoseconds64 systemTime)
        {
            int width = config.ColorResolution.WidthPixels(), height = config.ColorResolution.HeightPixels();
            var bgra = new byte[width * height * 4];
            for (int y = 0, i = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++, i += 4)
                {
                    bgra[i] = (byte)(x + 4 * frame);
                    bgra[i + 1] = (byte)y;
                    bgra[i + 2] = (byte)((x + y) / 2 - 4 * frame);
                    bgra[i + 3] = 255;
                }
            }
            if (config.ColorFormat == ImageFormat.ColorMjpg)
                bgra = EncodeJpeg(bgra, width, height);
            var image = new Image(config.ColorFormat, width, height, bgra.Length, deviceTime, systemTime);
            image.FillFrom(bgra);
            return image;
        }

        private static byte[] EncodeJpeg(byte[] bgra, int width, int height)
        {
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb))
            using (var stream = new MemoryStream())
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                for (var y = 0; y < height; y++)
                    Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
                bitmap.UnlockBits(data);
                bitmap.Save(stream, SystemImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        public void GetColorControlCapabilities(ColorControlCommand command, out bool supportsAuto, out int minValue, out int maxValue,
            out int stepValue, out int defaultValue, out ColorControlMode defaultMode)
        {
            CheckNotDisposed();
            var c = controls[IndexOf(command)];
            (supportsAuto, minValue, maxValue, stepValue, defaultValue, defaultMode) = (c.SupportsAuto, c.Min, c.Max, c.Step, c.Default, c.DefaultMode);
        }

        public void GetColorControl(ColorControlCommand command, out ColorControlMode mode, out int value)
        {
            CheckNotDisposed();
            mode = controlModes[IndexOf(command)];
            value = controlValues[IndexOf(command)];
        }

        /// <summary>Refuses auto mode on a control without it, and a manual value outside the control's range.</summary>
        public bool TrySetColorControl(ColorControlCommand command, ColorControlMode mode, int value)
        {
            CheckNotDisposed();
            var i = IndexOf(command);
            if (mode == ColorControlMode.Auto ? !controls[i].SupportsAuto : value < controls[i].Min || value > controls[i].Max)
                return false;
            controlModes[i] = mode;
            if (mode == ColorControlMode.Manual)
                controlValues[i] = value;
            return true;
        }

        private static int IndexOf(ColorControlCommand command) => Array.FindIndex(controls, c => c.Command == command);

        private void CheckNotDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(nameof(Device));
        }
    }
}
