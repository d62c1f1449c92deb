// Stand-in for OpenNIWrapper's OpenNI, DeviceInfo, Device and SensorInfo (the OpenNI 2 .NET wrapper), which no
// registry serves: only the members cymeRo.Xtion2 and cymeRo.Astra call. No native OpenNI is loaded; the device list holds one
// simulated device (Orbbec's USB vendor ID) with a depth sensor and a colour sensor whose frames the streams generate.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace OpenNIWrapper
{
    public static class OpenNI
    {
        public enum Status
        {
            Ok = 0,
            Error = 1,
        }

        private static readonly DeviceInfo simulatedDevice = new DeviceInfo(@"\\?\usb#vid_2bc5&pid_0401#simulated", 0x2bc5);

        public static Status Initialize()
        {
            return Status.Ok;
        }

        public static void Shutdown()
        {
        }

        public static DeviceInfo[] EnumerateDevices()
        {
            return new[] { simulatedDevice };
        }
    }

    public class DeviceInfo
    {
        internal DeviceInfo(string uri, int usbVendorId)
        {
            Uri = uri;
            UsbVendorId = usbVendorId;
        }

        public string Uri { get; }

        public int UsbVendorId { get; }

        public bool IsValid => true;

        public Device OpenDevice()
        {
            return new Device();
        }
    }

    public class Device : IDisposable
    {
        public enum SensorType
        {
            Ir = 1,
            Color = 2,
            Depth = 3,
        }

        public enum ImageRegistrationMode
        {
            Off = 0,
            DepthToColor = 1,
        }

        /// <summary>
        /// The simulated depth sensor: 1 mm depth at VGA and QVGA; its colour sensor: RGB888 and YUYV (205) at VGA.
        /// </summary>
        private static readonly Dictionary<SensorType, VideoMode[]> modes = new Dictionary<SensorType, VideoMode[]>
        {
            { SensorType.Depth, new[] { new VideoMode(640, 480, 30, VideoMode.PixelFormat.Depth1Mm), new VideoMode(320, 240, 30, VideoMode.PixelFormat.Depth1Mm) } },
            { SensorType.Color, new[] { new VideoMode(640, 480, 30, VideoMode.PixelFormat.Rgb888), new VideoMode(640, 480, 30, VideoMode.YuyvPixelFormat) } },
        };

        private readonly CameraSettings colorSettings = new CameraSettings();
        private bool isDisposed;

        internal Device()
        {
        }

        public bool IsValid => !isDisposed;

        /// <summary>
        /// The native device handle; the simulated device has none.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;

        public ImageRegistrationMode ImageRegistration { get; set; }

        public bool DepthColorSyncEnabled { get; set; }

        public bool IsImageRegistrationModeSupported(ImageRegistrationMode mode)
        {
            return true;
        }

        public SensorInfo GetSensorInfo(SensorType sensorType)
        {
            return new SensorInfo(modes[sensorType]);
        }

        public VideoStream CreateVideoStream(SensorType sensorType)
        {
            return new VideoStream(sensorType == SensorType.Depth, modes[sensorType][0], sensorType == SensorType.Color ? colorSettings : null);
        }

        public void Dispose()
        {
            isDisposed = true;
        }
    }

    public class SensorInfo
    {
        private readonly VideoMode[] modes;

        internal SensorInfo(VideoMode[] modes)
        {
            this.modes = modes;
        }

        public IEnumerable<VideoMode> GetSupportedVideoModes()
        {
            return modes;
        }
    }

    public class VideoMode
    {
        public enum PixelFormat
        {
            Depth1Mm = 100,
            Rgb888 = 200,
        }

        /// <summary>
        /// YUYV, which the wrapper's enumeration doesn't name.
        /// </summary>
        internal const PixelFormat YuyvPixelFormat = (PixelFormat)205;

        internal VideoMode(int width, int height, int fps, PixelFormat pixelFormat)
        {
            Resolution = new Size(width, height);
            Fps = fps;
            DataPixelFormat = pixelFormat;
        }

        public bool IsValid => true;

        public Size Resolution { get; }

        public int Fps { get; }

        public PixelFormat DataPixelFormat { get; }
    }
}
