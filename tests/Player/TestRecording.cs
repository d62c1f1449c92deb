using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using cymeRo.Core.Tasks;
using zalleLixMath;
using Xunit;

namespace cymeRo.Tests.Player
{
    /// <summary>
    /// A recording written as CompositeFrameRecorder has it written: a depth track (LZ4, with a background) unless
    /// left out, raw Bayer colour tracks and, when asked, a sound track (16-bit stereo at 48 kHz).
    /// </summary>
    static class TestRecording
    {
        public const int Width = 8, Height = 6, SoundBytesPerFrame = 64;

        public static ushort Depth(int frame, int pixel) => (ushort)(1000 + 10 * frame + pixel);

        public static byte Colour(int frame, int pixel) => (byte)(40 * frame + pixel);

        static byte[] Frame(SensorType track, int frame)
        {
            switch (track)
            {
                case SensorType.Depth:
                    return Enumerable.Range(0, Width * Height).SelectMany(p => BitConverter.GetBytes(Depth(frame, p))).ToArray();
                case SensorType.Sound:
                    return Enumerable.Range(0, SoundBytesPerFrame).Select(i => (byte)(i + frame)).ToArray();
                default:
                    return Enumerable.Range(0, Width * Height).Select(i => Colour(frame, i)).ToArray();
            }
        }

        /// <summary>
        /// One segment per kind of track, as the recorder writes them: a colour segment holds colourCameras sensors, the
        /// depth segment depthCameras.
        /// </summary>
        public static string Write(string path, int frames, bool withSound, int colourTracks = 1, int colourCameras = 1, bool withDepth = true, int depthCameras = 1)
        {
            var depth = new DepthCalibrationState { Background = new PixelBufferPair(new byte[Width * Height * 2], null) };
            depth.SetWidth(Width);
            depth.SetHeight(Height);
            var bayer = new DepthCalibrationData();
            bayer.SetWidth(Width);
            bayer.SetHeight(Height);
            bayer.SetBayerPattern(BayerPattern.Rggb);
            var sound = new VolumeDimensions();
            sound.SetDepth(2);
            sound.SetWidth(2);
            sound.SetHeight(48000);
            var segments = new List<ISensorDevice[]>();
            if (withDepth)
                segments.Add(Enumerable.Range(0, depthCameras).Select(camera => (ISensorDevice)new BackgroundFrameEncoder(true, depth)).ToArray());
            for (int c = 0; c < colourTracks; c++)
                segments.Add(Enumerable.Range(0, colourCameras).Select(camera => (ISensorDevice)new VideoSource2(false, bayer)).ToArray());
            if (withSound)
                segments.Add(new ISensorDevice[] { new UncompressedSoundCodec(sound) });

            var header = new CaptureMetadata();
            header.FramesPerSecond = 25;
            foreach (var segment in segments)
            {
                var block = new ConfigBlock();
                block.SetKind(segment[0].GetSensorType());
                block.Entries.AddRange(segment.Select(track => track.GetDeviceInfo()));
                header.Segments.Add(block);
            }
            using (var writer = new FrameStreamWriter(File.Create(path)))
            {
                writer.WriteHeader(header);
                var buffer = new byte[1 << 16];
                for (int f = 0; f < frames; f++)
                {
                    writer.BeginFrame();
                    for (int s = 0; s < segments.Count; s++)
                    {
                        writer.BeginFrameData(s);
                        for (int camera = 0; camera < segments[s].Length; camera++)
                        {
                            byte[] raw = Frame(segments[s][camera].GetSensorType(), f);
                            writer.WriteFrameBytes(camera, buffer, 0, segments[s][camera].ReadFrameData(raw, raw.Length, buffer));
                            writer.RecordFrameDuration(camera, TimeSpan.FromMilliseconds(40 * f));
                        }
                        writer.EndFrameData();
                    }
                    writer.EndFrame();
                }
                var statistics = new ItemSet();
                foreach (var segment in segments)
                {
                    var item = new BinaryContainer();
                    foreach (var track in segment)
                    {
                        if (track is IDeviceSession session)
                        {
                            var state = session.GetSessionState();
                            state.FramesPerSecond = state.BadFramesPerSecond = state.FrameGapsPerSecond = new StatisticalValue(25, 0, 25, 25);
                        }
                        item.Items.Add(track.GetSensorFormat());
                    }
                    statistics.Items.Add(item);
                }
                writer.WriteIndex(statistics);
            }
            return path;
        }

        /// <summary>
        /// Starts the task as the export view model does, through a task slot, and waits until it has ended;
        /// onceRunning is called as the task reports that it runs.
        /// </summary>
        public static IBackgroundTask Run(IBackgroundTask task, Action<IBackgroundTask> onceRunning = null)
        {
            var ended = new ManualResetEventSlim();
            int running = 0;
            task.AddStatusChangedHandler((sender, e) =>
            {
                if (task.Status == TaskStatus.Completed || task.Status == TaskStatus.Error)
                    ended.Set();
                else if (task.Status == TaskStatus.InProgress && onceRunning != null && Interlocked.Exchange(ref running, 1) == 0)
                    onceRunning(task);
            });
            new TaskSlot().StartTask(task);
            Assert.True(ended.Wait(TimeSpan.FromSeconds(30)));
            // An ended task refuses to be cancelled; the refusal waits for the task's lock, held until the
            // status change has disposed the task and closed its files.
            Assert.Throws<InvalidOperationException>(() => task.Cancel());
            return task;
        }
    }
}
