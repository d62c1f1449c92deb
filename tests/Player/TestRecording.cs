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
    /// A recording written as CompositeFrameRecorder has it written: a depth track (LZ4, with a background), raw
    /// Bayer colour tracks and, when asked, a sound track (16-bit stereo at 48 kHz).
    /// </summary>
    static class TestRecording
    {
        public const int Width = 8, Height = 6, SoundBytesPerFrame = 64;

        public static ushort Depth(int frame, int pixel) => (ushort)(1000 + 10 * frame + pixel);

        static byte[] Frame(SensorType track, int frame)
        {
            switch (track)
            {
                case SensorType.Depth:
                    return Enumerable.Range(0, Width * Height).SelectMany(p => BitConverter.GetBytes(Depth(frame, p))).ToArray();
                case SensorType.Sound:
                    return Enumerable.Range(0, SoundBytesPerFrame).Select(i => (byte)(i + frame)).ToArray();
                default:
                    return Enumerable.Range(0, Width * Height).Select(i => (byte)(40 * frame + i)).ToArray();
            }
        }

        public static string Write(string path, int frames, bool withSound, int colourTracks = 1)
        {
            var depth = new DepthCalibrationState { Background = new PixelBufferPair(new byte[Width * Height * 2], null) };
            depth.SetWidth(Width);
            depth.SetHeight(Height);
            var bayer = new DepthCalibrationData();
            bayer.SetWidth(Width);
            bayer.SetHeight(Height);
            bayer.SetCalibration(BayerPattern.Rggb);
            var sound = new VolumeDimensions();
            sound.SetDepth(2);
            sound.SetWidth(2);
            sound.SetHeight(48000);
            var tracks = new List<ISensorDevice> { new BackgroundFrameEncoder(true, depth) };
            for (int c = 0; c < colourTracks; c++)
                tracks.Add(new VideoSource2(false, bayer));
            if (withSound)
                tracks.Add(new UncompressedSoundCodec(sound));

            var header = new CaptureMetadata();
            header.FramesPerSecond = 25;
            foreach (var track in tracks)
            {
                var block = new ConfigBlock();
                block.SetKind(track.GetSensorType());
                block.Entries.Add(track.GetDeviceInfo());
                header.Segments.Add(block);
            }
            using (var writer = new FrameStreamWriter(File.Create(path)))
            {
                writer.WriteHeader(header);
                var buffer = new byte[1 << 16];
                for (int f = 0; f < frames; f++)
                {
                    writer.BeginFrame();
                    for (int t = 0; t < tracks.Count; t++)
                    {
                        writer.BeginFrameData(t);
                        byte[] raw = Frame(tracks[t].GetSensorType(), f);
                        writer.WriteFrameBytes(0, buffer, 0, tracks[t].ReadFrameData(raw, raw.Length, buffer));
                        writer.RecordFrameDuration(0, TimeSpan.FromMilliseconds(40 * f));
                        writer.EndFrameData();
                    }
                    writer.EndFrame();
                }
                var statistics = new ItemSet();
                foreach (var track in tracks)
                {
                    if (track is IDeviceSession session)
                    {
                        var state = session.GetSessionState();
                        state.FramesPerSecond = state.BadFramesPerSecond = state.FrameGapsPerSecond = new StatisticalValue(25, 0, 25, 25);
                    }
                    var item = new BinaryContainer();
                    item.Items.Add(track.GetSensorFormat());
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
