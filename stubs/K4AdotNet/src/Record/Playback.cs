// Stand-in: replaces Playback, RecordConfiguration and Recorder of K4AdotNet (the Azure Kinect Sensor SDK wrapper,
// which no registry serves). The stand-in's recordings are not Matroska: Recorder writes the simulated device's
// captures into a plain binary file of its own (header: configuration, serial number, length; then per capture the
// device time and each image's format, size and bytes), and Playback reads such a file back. Any other file (a real
// Azure Kinect .mkv) is refused. Only the members the files call, and the recorder that writes what they read.
using System;
using System.IO;
using K4AdotNet.Sensor;

namespace K4AdotNet.Record
{
    public struct RecordConfiguration
    {
        public ImageFormat ColorFormat;
        public ColorResolution ColorResolution;
        public DepthMode DepthMode;
        public FrameRate CameraFps;
        public bool ColorTrackEnabled;
        public bool DepthTrackEnabled;
    }

    public sealed class Recorder : IDisposable
    {
        internal const int Signature = 0x53414B34; // "4KAS"
        private readonly BinaryWriter writer;
        private readonly RecordConfiguration config;
        private readonly string serialNumber;
        private long firstTimestamp = -1, lastTimestamp, lengthPosition;

        public Recorder(string filePath, Device device, DeviceConfiguration config)
        {
            serialNumber = device.SerialNumber;
            this.config = new RecordConfiguration
            {
                ColorFormat = config.ColorFormat,
                ColorResolution = config.ColorResolution,
                DepthMode = config.DepthMode,
                CameraFps = config.CameraFps,
                ColorTrackEnabled = config.ColorResolution != ColorResolution.Off,
                DepthTrackEnabled = config.DepthMode != DepthMode.Off,
            };
            writer = new BinaryWriter(File.Create(filePath));
        }

        public void WriteHeader()
        {
            writer.Write(Signature);
            foreach (var value in new[] { (int)config.ColorFormat, (int)config.ColorResolution, (int)config.DepthMode, (int)config.CameraFps })
                writer.Write(value);
            writer.Write(serialNumber);
            lengthPosition = writer.BaseStream.Position;
            writer.Write(0L); // the length, written on Dispose
        }

        public void WriteCapture(Capture capture)
        {
            using (var depth = capture.DepthImage)
            using (var color = capture.ColorImage)
            {
                var timestamp = (depth ?? color).DeviceTimestamp.ValueUsec;
                if (firstTimestamp < 0)
                    firstTimestamp = timestamp;
                lastTimestamp = timestamp;
                writer.Write(timestamp);
                WriteImage(depth);
                WriteImage(color);
            }
        }

        private void WriteImage(Image image)
        {
            writer.Write(image == null ? -1 : (int)image.Format);
            if (image == null)
                return;
            var bytes = new byte[image.SizeBytes];
            image.CopyTo(bytes);
            writer.Write(image.WidthPixels);
            writer.Write(image.HeightPixels);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        public void Dispose()
        {
            writer.BaseStream.Position = lengthPosition;
            writer.Write(firstTimestamp < 0 ? 0 : lastTimestamp - firstTimestamp);
            writer.Dispose();
        }
    }

    public sealed class Playback : IDisposable
    {
        private readonly BinaryReader reader;
        private readonly RecordConfiguration config;
        private readonly string serialNumber;

        public Playback(string filePath)
        {
            reader = new BinaryReader(File.OpenRead(filePath));
            try
            {
                if (reader.ReadInt32() != Recorder.Signature)
                    throw new InvalidDataException("Not a recording of the simulated device: " + filePath);
                config.ColorFormat = (ImageFormat)reader.ReadInt32();
                config.ColorResolution = (ColorResolution)reader.ReadInt32();
                config.DepthMode = (DepthMode)reader.ReadInt32();
                config.CameraFps = (FrameRate)reader.ReadInt32();
                config.ColorTrackEnabled = config.ColorResolution != ColorResolution.Off;
                config.DepthTrackEnabled = config.DepthMode != DepthMode.Off;
                serialNumber = reader.ReadString();
                RecordLength = new Microseconds64(reader.ReadInt64());
            }
            catch
            {
                reader.Dispose();
                throw;
            }
        }

        public Microseconds64 RecordLength { get; }

        public void GetRecordConfiguration(out RecordConfiguration config) => config = this.config;

        public void GetCalibration(out Calibration calibration)
            => Calibration.CreateDummy(config.DepthMode, config.ColorResolution, out calibration);

        public bool TryGetTag(string name, out string value)
        {
            value = name == "K4A_DEVICE_SERIAL_NUMBER" ? serialNumber : null;
            return value != null;
        }

        /// <summary>The stand-in decodes nothing: only the colour track's own format can be asked for.</summary>
        public void SetColorConversion(ImageFormat format)
        {
            if (format != config.ColorFormat)
                throw new NotSupportedException("The stand-in converts no colour format.");
        }

        public bool TryGetNextCapture(out Capture capture)
        {
            capture = null;
            if (reader.BaseStream.Position >= reader.BaseStream.Length)
                return false;
            var timestamp = new Microseconds64(reader.ReadInt64());
            var depth = ReadImage(timestamp);
            capture = new Capture(depth, ReadImage(timestamp));
            return true;
        }

        private Image ReadImage(Microseconds64 timestamp)
        {
            var format = reader.ReadInt32();
            if (format < 0)
                return null;
            int width = reader.ReadInt32(), height = reader.ReadInt32();
            var image = new Image((ImageFormat)format, width, height, reader.ReadInt32(), timestamp, default);
            image.FillFrom(reader.ReadBytes(image.SizeBytes));
            return image;
        }

        public void Dispose() => reader.Dispose();
    }
}
