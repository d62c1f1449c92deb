// Stand-in for the image streams, frames and camera settings of the Kinect for Windows SDK v1.x (Microsoft.Kinect):
// only the members cymeRo.KinectSdk calls. The frames come from the simulated sensor (see KinectSensor.cs).
using System;

namespace Microsoft.Kinect
{
    public enum DepthImageFormat
    {
        Undefined,
        Resolution640x480Fps30,
        Resolution320x240Fps30,
    }

    /// <summary>
    /// The v1 colour formats cymeRo.KinectSdk names, and Yuy2, the raw format of the v2 colour camera.
    /// </summary>
    public enum ColorImageFormat
    {
        RgbResolution640x480Fps30,
        YuvResolution640x480Fps15,
        RawBayerResolution640x480Fps30,
        Yuy2,
    }

    public enum BacklightCompensationMode
    {
        AverageBrightness,
        CenterPriority,
        LowlightsPriority,
        CenterOnly,
    }

    public enum PowerLineFrequency
    {
        Disabled,
        FiftyHertz,
        SixtyHertz,
    }

    public sealed class DepthImageStream
    {
        public DepthImageFormat Format { get; private set; } = DepthImageFormat.Resolution640x480Fps30;

        public int FrameWidth => Format == DepthImageFormat.Resolution320x240Fps30 ? 320 : 640;

        public int FrameHeight => FrameWidth * 3 / 4;

        internal bool IsEnabled { get; private set; }

        /// <summary>
        /// As the SDK, refuses a format that names no resolution.
        /// </summary>
        public void Enable(DepthImageFormat format)
        {
            if (format == DepthImageFormat.Undefined)
                throw new ArgumentOutOfRangeException(nameof(format));
            Format = format;
            IsEnabled = true;
        }

        public void Disable()
        {
            IsEnabled = false;
        }
    }

    public sealed class ColorImageStream
    {
        public ColorCameraSettings CameraSettings { get; } = new ColorCameraSettings();

        public float NominalHorizontalFieldOfView => 62f;

        public float NominalVerticalFieldOfView => 48.6f;

        internal ColorImageFormat Format { get; private set; }

        internal bool IsEnabled { get; private set; }

        public void Enable(ColorImageFormat format)
        {
            Format = format;
            IsEnabled = true;
        }

        public void Disable()
        {
            IsEnabled = false;
        }
    }

    /// <summary>
    /// The simulated camera starts at the values cymeRo.KinectSdk gives as its properties' defaults.
    /// </summary>
    public sealed class ColorCameraSettings
    {
        public bool AutoExposure { get; set; } = true;
        public bool AutoWhiteBalance { get; set; } = true;
        public double Brightness { get; set; } = 0.215;
        public double Contrast { get; set; } = 1.0;
        public double ExposureTime { get; set; } = 330;
        public double Gain { get; set; } = 6.0;
        public double Gamma { get; set; } = 1.9;
        public double Hue { get; set; }
        public double Saturation { get; set; } = 1.0;
        public double Sharpness { get; set; } = 0.5;
        public int WhiteBalance { get; set; } = 4000;
        public BacklightCompensationMode BacklightCompensationMode { get; set; }
        public PowerLineFrequency PowerLineFrequency { get; set; }
    }

    public sealed class DepthImageFrameReadyEventArgs : EventArgs
    {
        private readonly DepthImageFrame frame;

        internal DepthImageFrameReadyEventArgs(DepthImageFrame frame)
        {
            this.frame = frame;
        }

        public DepthImageFrame OpenDepthImageFrame() => frame;
    }

    public sealed class ColorImageFrameReadyEventArgs : EventArgs
    {
        private readonly ColorImageFrame frame;

        internal ColorImageFrameReadyEventArgs(ColorImageFrame frame)
        {
            this.frame = frame;
        }

        public ColorImageFrame OpenColorImageFrame() => frame;
    }

    public sealed class DepthImageFrame : IDisposable
    {
        internal DepthImageFrame(DepthImageFormat format, long frameNumber)
        {
            Format = format;
            Width = format == DepthImageFormat.Resolution320x240Fps30 ? 320 : 640;
            Height = Width * 3 / 4;
            FrameNumber = (int)frameNumber;
        }

        public DepthImageFormat Format { get; }
        public int Width { get; }
        public int Height { get; }
        public int PixelDataLength => Width * Height;
        public long Timestamp => (long)FrameNumber * KinectSensor.FrameIntervalMs;
        public int FrameNumber { get; }

        /// <summary>
        /// Writes DepthImagePixel values: 32 bits each, the depth in millimetres in the upper half, player 0 below.
        /// </summary>
        public void CopyDepthImagePixelDataTo(IntPtr pixelData, int pixelDataLength)
        {
            var row = new byte[Width * 4];
            for (int x = 0; x < Width; x++)
                BitConverter.GetBytes(SimulatedFrames.Depth(x, Width, FrameNumber) << 16).CopyTo(row, x * 4);
            SimulatedFrames.CopyRows(row, row, pixelData, pixelDataLength * 4L);
        }

        public void Dispose()
        {
        }
    }

    public sealed class ColorImageFrame : IDisposable
    {
        internal ColorImageFrame(ColorImageFormat format, long frameNumber)
        {
            Format = format;
            FrameNumber = (int)frameNumber;
        }

        public ColorImageFormat Format { get; }
        public int Width => 640;
        public int Height => 480;
        public int PixelDataLength => Width * Height * BytesPerPixel;
        public long Timestamp => (long)FrameNumber * KinectSensor.FrameIntervalMs;
        public int FrameNumber { get; }

        private int BytesPerPixel => Format == ColorImageFormat.RawBayerResolution640x480Fps30 ? 1 : 4;

        /// <summary>
        /// Raw Bayer is one byte a pixel in an RGGB mosaic; the other formats are written as BGRX.
        /// </summary>
        public void CopyPixelDataTo(IntPtr pixelData, int pixelDataLength)
        {
            var evenRow = new byte[Width * BytesPerPixel];
            var oddRow = new byte[evenRow.Length];
            for (int x = 0; x < Width; x++)
            {
                byte[] rgb = SimulatedFrames.Rgb(x, Width, FrameNumber);
                if (BytesPerPixel == 1)
                {
                    evenRow[x] = rgb[x % 2];
                    oddRow[x] = rgb[1 + x % 2];
                }
                else
                {
                    evenRow[x * 4] = oddRow[x * 4] = rgb[2];
                    evenRow[x * 4 + 1] = oddRow[x * 4 + 1] = rgb[1];
                    evenRow[x * 4 + 2] = oddRow[x * 4 + 2] = rgb[0];
                }
            }
            SimulatedFrames.CopyRows(evenRow, oddRow, pixelData, pixelDataLength);
        }

        public void Dispose()
        {
        }
    }

    public struct DepthImagePixel
    {
        public short Depth { get; set; }
    }

    public struct DepthImagePoint
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Depth { get; set; }
    }

    public struct ColorImagePoint
    {
        public int X { get; set; }
        public int Y { get; set; }
    }

    public struct SkeletonPoint
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }
}
