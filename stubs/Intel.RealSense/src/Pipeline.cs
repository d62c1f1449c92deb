// Stand-in for the Intel RealSense SDK 2 .NET wrapper's pipeline (Config, Pipeline, PipelineProfile): only the
// members cymeRo.RealSense2 calls. The started pipeline generates the frames of the simulated device at the stream's frame rate:
// a depth gradient from 0.5 m to 3 m that moves across the image, and colour bars (YUYV) that move along with it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Intel.RealSense
{
    public class Config
    {
        internal string Serial { get; private set; }

        internal List<Tuple<Stream, int, int, Format, int>> Streams { get; } = new List<Tuple<Stream, int, int, Format, int>>();

        public void EnableDevice(string serial) => Serial = serial;

        public void DisableAllStreams() => Streams.Clear();

        public void EnableStream(Stream stream_type, int width, int height, Format format = Format.Any, int framerate = 0)
            => Streams.Add(Tuple.Create(stream_type, width, height, format, framerate));
    }

    public class PipelineProfile : IDisposable
    {
        internal PipelineProfile(Device device, IReadOnlyList<VideoStreamProfile> streams)
        {
            Device = device;
            Streams = streams;
        }

        public Device Device { get; }

        public IReadOnlyList<StreamProfile> Streams { get; }

        public void Dispose()
        {
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Context context;
        private readonly object sync = new object();
        private PipelineProfile active;
        private Stopwatch clock;
        private ulong frameNumber;

        public Pipeline(Context ctx)
        {
            context = ctx;
        }

        /// <summary>
        /// Throws, as the SDK does, when no device has the configured serial number or a requested stream
        /// matches none of its profiles.
        /// </summary>
        public PipelineProfile Start(Config cfg)
        {
            lock (sync)
            {
                if (active != null)
                {
                    throw new InvalidOperationException("start() cannot be called before stop()");
                }

                DeviceList devices = context.QueryDevices();
                Device device = Enumerable.Range(0, devices.Count).Select(i => devices[i])
                    .FirstOrDefault(d => cfg.Serial == null || d.Info[CameraInfo.SerialNumber] == cfg.Serial)
                    ?? throw new Exception("No device connected");
                var streams = cfg.Streams.Select(r => device.Sensors.SelectMany(s => s.StreamProfiles).OfType<VideoStreamProfile>()
                    .FirstOrDefault(p => p.Stream == r.Item1 && p.Width == r.Item2 && p.Height == r.Item3
                        && (r.Item4 == Format.Any || p.Format == r.Item4) && (r.Item5 == 0 || p.Framerate == r.Item5))
                    ?? throw new Exception("Couldn't resolve requests")).ToList();

                active = new PipelineProfile(device, streams.AsReadOnly());
                clock = Stopwatch.StartNew();
                frameNumber = 0;
                return active;
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                if (active == null)
                {
                    throw new InvalidOperationException("stop() cannot be called before start()");
                }
                active = null;
            }
        }

        /// <summary>
        /// Waits for the next frame time of the stream's rate; returns false when it is further away than the
        /// timeout.
        /// </summary>
        public bool TryWaitForFrames(out FrameSet frames, uint timeout_ms = 5000)
        {
            PipelineProfile profile;
            double waitMs;
            lock (sync)
            {
                profile = active ?? throw new InvalidOperationException("wait_for_frames cannot be called before start()");
                waitMs = frameNumber * 1000.0 / profile.Streams[0].Framerate - clock.Elapsed.TotalMilliseconds;
            }

            if (waitMs > timeout_ms)
            {
                Thread.Sleep((int)timeout_ms);
                frames = null;
                return false;
            }
            if (waitMs > 0)
            {
                Thread.Sleep((int)Math.Ceiling(waitMs));
            }

            lock (sync)
            {
                ulong number = ++frameNumber;
                double timestamp = clock.Elapsed.TotalMilliseconds;
                frames = new FrameSet(profile.Streams.Cast<VideoStreamProfile>().Select(p => Generate(p, number, timestamp)).ToList());
                return true;
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                active = null;
            }
        }

        private static Frame Generate(VideoStreamProfile profile, ulong number, double timestamp)
        {
            int width = profile.Width, rowBytes = width * 2;
            var row = new byte[rowBytes];
            if (profile.Stream == Stream.Depth)
            {
                // Z16 in millimetres: 0.5 m at the left edge to 3 m at the right, shifted 20 mm per frame.
                for (int x = 0; x < width; x++)
                {
                    int depth = 500 + (int)((x * 2500L / width + (long)number * 20) % 2500);
                    row[2 * x] = (byte)depth;
                    row[2 * x + 1] = (byte)(depth >> 8);
                }
            }
            else
            {
                // Eight colour bars (white, yellow, cyan, green, magenta, red, blue, black) as Y, U, V,
                // shifted 4 pixels per frame; YUYV stores two pixels in Y0 U Y1 V.
                byte[,] bars = { { 235, 128, 128 }, { 210, 16, 146 }, { 170, 166, 16 }, { 145, 54, 34 },
                    { 106, 202, 222 }, { 81, 90, 240 }, { 41, 240, 110 }, { 16, 128, 128 } };
                for (int x = 0; x < width; x += 2)
                {
                    int bar = (int)((x + (long)number * 4) * 8 / width % 8);
                    row[2 * x] = row[2 * x + 2] = bars[bar, 0];
                    row[2 * x + 1] = bars[bar, 1];
                    row[2 * x + 3] = bars[bar, 2];
                }
            }

            var data = new byte[rowBytes * profile.Height];
            for (int y = 0; y < profile.Height; y++)
            {
                Buffer.BlockCopy(row, 0, data, y * rowBytes, rowBytes);
            }

            return profile.Stream == Stream.Depth
                ? new DepthFrame(data, number, timestamp)
                : new VideoFrame(data, number, timestamp);
        }
    }
}
