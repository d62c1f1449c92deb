// Stand-in for OpenNIWrapper's VideoStream, VideoFrameRef, CameraSettings and CoordinateConverter (the OpenNI 2 .NET
// wrapper), which no registry serves: only the members cymeRo.Xtion2 and cymeRo.Astra call. A started stream of the simulated device
// generates one frame per frame period of its mode: depth is a gradient from 0.5 m to 3 m moving across the image,
// colour is eight colour bars moving the other way (RGB888, or YUYV at two bytes a pixel).
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace OpenNIWrapper
{
    public class VideoStream
    {
        private readonly bool isDepth;
        private Stopwatch clock;
        private int frameIndex;

        internal VideoStream(bool isDepth, VideoMode videoMode, CameraSettings cameraSettings)
        {
            this.isDepth = isDepth;
            VideoMode = videoMode;
            CameraSettings = cameraSettings;
        }

        public bool IsValid => true;

        public VideoMode VideoMode { get; set; }

        public bool Mirroring { get; set; }

        /// <summary>
        /// Radians: 60 degrees.
        /// </summary>
        public float HorizontalFieldOfView => (float)(60 * Math.PI / 180);

        /// <summary>
        /// Radians: 49.5 degrees.
        /// </summary>
        public float VerticalFieldOfView => (float)(49.5 * Math.PI / 180);

        /// <summary>
        /// The colour sensor's settings; a depth stream has none.
        /// </summary>
        public CameraSettings CameraSettings { get; }

        public OpenNI.Status Start()
        {
            frameIndex = 0;
            clock = Stopwatch.StartNew();
            return OpenNI.Status.Ok;
        }

        public void Stop()
        {
            clock = null;
        }

        public bool IsFrameAvailable()
        {
            var started = clock;
            return started != null && started.Elapsed.TotalSeconds * VideoMode.Fps >= frameIndex;
        }

        /// <summary>
        /// Waits for the next frame period and generates the frame.
        /// </summary>
        public unsafe VideoFrameRef ReadFrame()
        {
            var mode = VideoMode;
            while (!IsFrameAvailable())
                Thread.Sleep(1);

            // As OpenNI 2 keeps only a stream's newest frame, a reader that fell behind gets the latest one: the
            // frames it missed are dropped (their indices are skipped), never handed on in a burst.
            var started = clock;
            if (started != null)
                frameIndex = Math.Max(frameIndex, (int)(started.Elapsed.TotalSeconds * mode.Fps));
            var index = frameIndex++;
            int width = mode.Resolution.Width, height = mode.Resolution.Height;
            var bytesPerPixel = mode.DataPixelFormat == VideoMode.PixelFormat.Rgb888 ? 3 : 2;
            var frame = new VideoFrameRef(mode, width * height * bytesPerPixel, (ulong)index * 1000000 / (ulong)mode.Fps, index);

            var data = (byte*)frame.Data;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var pixel = data + (y * width + x) * bytesPerPixel;
                    if (isDepth)
                    {
                        *(ushort*)pixel = (ushort)(500 + (x * 2500L / width + index * 20) % 2500);
                        continue;
                    }

                    var bar = (x * 8 / width + 8 - index / 4 % 8) % 8;
                    int r = (bar & 1) * 255, g = (bar >> 1 & 1) * 255, b = (bar >> 2 & 1) * 255;
                    if (bytesPerPixel == 3)
                    {
                        pixel[0] = (byte)r;
                        pixel[1] = (byte)g;
                        pixel[2] = (byte)b;
                    }
                    else
                    {
                        // Y then U (even pixel) or V (odd pixel).
                        pixel[0] = (byte)((299 * r + 587 * g + 114 * b) / 1000);
                        pixel[1] = (byte)(x % 2 == 0 ? 128 + (-169 * r - 331 * g + 500 * b) / 1000 : 128 + (500 * r - 419 * g - 81 * b) / 1000);
                    }
                }
            }

            return frame;
        }
    }

    public class VideoFrameRef : IDisposable
    {
        internal VideoFrameRef(VideoMode videoMode, int dataSize, ulong timestamp, int frameIndex)
        {
            VideoMode = videoMode;
            DataSize = dataSize;
            Data = Marshal.AllocHGlobal(dataSize);
            Timestamp = timestamp;
            FrameIndex = frameIndex;
        }

        public bool IsValid => Data != IntPtr.Zero;

        public VideoMode VideoMode { get; }

        public IntPtr Data { get; private set; }

        public int DataSize { get; }

        /// <summary>
        /// Microseconds since the stream started.
        /// </summary>
        public ulong Timestamp { get; }

        public int FrameIndex { get; }

        public void Dispose()
        {
            Marshal.FreeHGlobal(Data);
            Data = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The colour sensor's settings, kept by the simulated device.
    /// </summary>
    public class CameraSettings
    {
        public bool AutoExposure { get; set; } = true;

        public int Exposure { get; set; }

        public bool AutoWhiteBalance { get; set; } = true;
    }

    public static class CoordinateConverter
    {
        /// <summary>
        /// OpenNI's conversion of a depth pixel to camera space (millimetres, Y up) through the stream's field of
        /// view.
        /// </summary>
        public static OpenNI.Status ConvertDepthToWorld(VideoStream depthStream, float depthX, float depthY, float depthZ,
                                                        out float worldX, out float worldY, out float worldZ)
        {
            var mode = depthStream.VideoMode;
            worldX = (depthX / mode.Resolution.Width - 0.5f) * depthZ * (float)(2 * Math.Tan(depthStream.HorizontalFieldOfView / 2));
            worldY = (0.5f - depthY / mode.Resolution.Height) * depthZ * (float)(2 * Math.Tan(depthStream.VerticalFieldOfView / 2));
            worldZ = depthZ;
            return OpenNI.Status.Ok;
        }
    }
}
