// Stand-in for the Intel RealSense SDK 2 .NET wrapper (Context, DeviceList, Device, Sensor, options): only the
// members cymeRo.RealSense2 calls. No realsense2.dll is loaded; the context reports one simulated D435 whose depth and colour
// frames the stand-in generates (see Pipeline.cs), so the part's enumerate/open/stream path runs without a camera.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Intel.RealSense
{
    public class Context
    {
        public delegate void OnDevicesChangedDelegate(DeviceList removed, DeviceList added);

        /// <summary>
        /// Never raised: the simulated device is never plugged in or out.
        /// </summary>
        public event OnDevicesChangedDelegate OnDevicesChanged;

        private readonly Device device = Device.CreateSimulated();

        public string Version => "2.50.0";

        public DeviceList QueryDevices(bool include_platform_camera = false)
        {
            return new DeviceList(new[] { device });
        }
    }

    public class DeviceList
    {
        private readonly IList<Device> devices;

        internal DeviceList(IList<Device> devices)
        {
            this.devices = devices;
        }

        public int Count => devices.Count;

        public Device this[int index] => devices[index];
    }

    public class InfoCollection
    {
        private readonly IDictionary<CameraInfo, string> values;

        internal InfoCollection(IDictionary<CameraInfo, string> values)
        {
            this.values = values;
        }

        /// <summary>
        /// Throws for an info the device doesn't have, as the SDK does.
        /// </summary>
        public string this[CameraInfo info] => values[info];
    }

    public class Device
    {
        private Device(InfoCollection info, IEnumerable<Sensor> sensors)
        {
            Info = info;
            Sensors = sensors.ToList().AsReadOnly();
        }

        public InfoCollection Info { get; }

        public IReadOnlyList<Sensor> Sensors { get; }

        internal static Device CreateSimulated()
        {
            var info = new InfoCollection(new Dictionary<CameraInfo, string>
            {
                { CameraInfo.Name, "Intel RealSense D435 (simulated)" },
                { CameraInfo.SerialNumber, "000000000001" },
                { CameraInfo.FirmwareVersion, "05.12.00.00" },
                { CameraInfo.RecommendedFirmwareVersion, "05.12.00.00" },
                { CameraInfo.PhysicalPort, "simulated-usb-port-1" },
                { CameraInfo.ProductId, "0B07" },
                { CameraInfo.UsbTypeDescriptor, "3.2" },
            });

            // The six visual presets as the part's SensorHandler lists them.
            var depth = new Sensor(Extension.DepthSensor, 0f,
                new[]
                {
                    new SimulatedOption(Option.VisualPreset, "Advanced-Mode Preset", 0, 5, 1, 1,
                        new[] { "Custom", "Default", "Hand", "High Accuracy", "High Density", "Medium Density" }),
                    new SimulatedOption(Option.EnableAutoExposure, "Enable Auto Exposure", 0, 1, 1, 1),
                    new SimulatedOption(Option.Exposure, "Depth Exposure (usec)", 1, 165000, 1, 8500),
                },
                Stream.Depth, Format.Z16, 0.527f);
            var color = new Sensor(Extension.ColorSensor, 0.015f,
                new[]
                {
                    new SimulatedOption(Option.EnableAutoExposure, "Enable Auto Exposure", 0, 1, 1, 1),
                    new SimulatedOption(Option.Exposure, "Controls exposure time of color camera", 1, 10000, 1, 156),
                    new SimulatedOption(Option.EnableAutoWhiteBalance, "Enable Auto White Balance", 0, 1, 1, 1),
                    new SimulatedOption(Option.WhiteBalance, "Color image white balance", 2800, 6500, 10, 4600),
                    new SimulatedOption(Option.PowerLineFrequency, "Power Line Frequency", 0, 3, 1, 3,
                        new[] { "Disabled", "50Hz", "60Hz", "Auto" }),
                },
                Stream.Color, Format.Yuyv, 0.728f);

            return new Device(info, new[] { depth, color });
        }
    }

    public class Sensor
    {
        private readonly Extension extension;

        /// <param name="offsetX">position of the sensor on the device along X, in metres (for extrinsics)</param>
        /// <param name="focalPerWidth">focal length in pixels per pixel of image width (for intrinsics)</param>
        internal Sensor(Extension extension, float offsetX, IEnumerable<SimulatedOption> options,
            Stream stream, Format format, float focalPerWidth)
        {
            this.extension = extension;
            Options = new OptionsContainer(options);
            // The middle size is the sensor's default; the largest one is outside the part's pixel limits.
            StreamProfiles = new[] { new VideoStreamProfile(stream, format, 30, 640, 480, false, focalPerWidth, offsetX),
                new VideoStreamProfile(stream, format, 30, 848, 480, true, focalPerWidth, offsetX),
                new VideoStreamProfile(stream, format, 30, 1280, 720, false, focalPerWidth, offsetX) };
        }

        public IOptionsContainer Options { get; }

        public IReadOnlyList<StreamProfile> StreamProfiles { get; }

        public bool Is(Extension extension) => this.extension == extension;

        /// <summary>
        /// cymeRo.RealSense2 names this type in a trace helper it never calls; the stand-in has no per-sensor info.
        /// </summary>
        public class CameraInfos
        {
            public string this[CameraInfo info] => throw new NotSupportedException();
        }
    }

    public interface IOption
    {
        Option Key { get; }
        string Description { get; }
        float Value { get; set; }
        float Min { get; }
        float Max { get; }
        float Step { get; }
        float Default { get; }
        bool ReadOnly { get; }
    }

    public interface IOptionsContainer : IEnumerable<IOption>
    {
        IOption this[Option option] { get; }
        bool Supports(Option option);
        string OptionValueDescription(Option option, float value);
    }

    internal class OptionsContainer : IOptionsContainer
    {
        private readonly Dictionary<Option, SimulatedOption> options;

        public OptionsContainer(IEnumerable<SimulatedOption> options)
        {
            this.options = options.ToDictionary(o => o.Key);
        }

        public IOption this[Option option] => options[option];

        public bool Supports(Option option) => options.ContainsKey(option);

        public string OptionValueDescription(Option option, float value) => options[option].GetValueDescription(value);

        public IEnumerator<IOption> GetEnumerator() => options.Values.Cast<IOption>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// An option kept in memory; like the device, it refuses a value outside its range or off its steps.
    /// </summary>
    internal class SimulatedOption : IOption
    {
        private readonly string[] valueDescriptions;
        private float value;

        public SimulatedOption(Option key, string description, float min, float max, float step, float @default,
            string[] valueDescriptions = null)
        {
            Key = key;
            Description = description;
            Min = min;
            Max = max;
            Step = step;
            Default = value = @default;
            this.valueDescriptions = valueDescriptions;
        }

        public Option Key { get; }
        public string Description { get; }
        public float Min { get; }
        public float Max { get; }
        public float Step { get; }
        public float Default { get; }
        public bool ReadOnly => false;

        public float Value
        {
            get => value;
            set
            {
                double steps = (value - Min) / Step;
                if (value < Min || value > Max || Math.Abs(steps - Math.Round(steps)) > 0.001)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "Value out of range for option " + Key);
                }
                this.value = value;
            }
        }

        /// <summary>
        /// Null for an option without named values, as the SDK answers.
        /// </summary>
        public string GetValueDescription(float value)
        {
            int index = (int)(value - Min);
            return valueDescriptions != null && index >= 0 && index < valueDescriptions.Length ? valueDescriptions[index] : null;
        }
    }
}
