using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using zalleLixMath;

namespace cymeRo.Tests.VideoSync
{
    /// <summary>
    /// Test recordings written as CompositeFrameRecorder has them written (see tests/Format), to files in a
    /// folder of their own that goes with the instance.
    /// </summary>
    sealed class Recordings : IDisposable
    {
        public const int Fps = 25, SoundRate = 16000, SoundPerFrame = SoundRate / Fps, Width = 16, Height = 12;

        readonly string folder = Path.Combine(Path.GetTempPath(), "videosync-" + Guid.NewGuid().ToString("N"));

        public Recordings() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Noise bursts at random gaps (their onsets are what sound sync matches), 16-bit mono.
        /// </summary>
        public static short[] Sound(int seconds)
        {
            var random = new Random(7);
            var samples = new short[seconds * SoundRate];
            int next = SoundRate / 2;
            for (int i = 0; i < samples.Length; i++)
            {
                if (i >= next + SoundRate / 20)
                    next = i + random.Next(SoundRate / 4, SoundRate * 4 / 5);
                double amplitude = i >= next ? 12000 : 30;
                samples[i] = (short)(amplitude * (random.NextDouble() * 2 - 1));
            }
            return samples;
        }

        /// <summary>
        /// A raw Bayer colour track whose luminance is <paramref name="lights"/>[frame], and a sound track when
        /// <paramref name="sound"/> is given (<see cref="SoundPerFrame"/> samples a frame); a distributed recording's
        /// machines share the <paramref name="take"/>.
        /// </summary>
        public string Write(string name, int frames, Func<int, byte> lights, short[] sound,
                            CaptureOptions kind = CaptureOptions.LocalFullMaster, string take = null)
        {
            var tracks = new List<ISensorDevice>();
            if (lights != null)
            {
                var bayer = new DepthCalibrationData();
                bayer.SetWidth(Width);
                bayer.SetHeight(Height);
                bayer.SetBayerPattern(BayerPattern.Rggb);
                tracks.Add(new VideoSource2(false, bayer));
            }
            if (sound != null)
            {
                var format = new VolumeDimensions();
                format.SetDepth(2);
                format.SetWidth(1);
                format.SetHeight(SoundRate);
                tracks.Add(new UncompressedSoundCodec(format));
            }

            var header = new CaptureMetadata();
            header.FramesPerSecond = Fps;
            header.SetSettings(kind);
            if (take != null)
                header.SetRecordingId(take);
            foreach (var track in tracks)
            {
                var block = new ConfigBlock();
                block.SetKind(track.GetSensorType());
                block.Entries.Add(track.GetDeviceInfo());
                header.Segments.Add(block);
            }
            string path = Path.Combine(folder, name);
            using (var stream = File.Create(path))
            using (var writer = new FrameStreamWriter(stream))
            {
                writer.WriteHeader(header);
                var buffer = new byte[1 << 16];
                for (int f = 0; f < frames; f++)
                {
                    writer.BeginFrame();
                    for (int t = 0; t < tracks.Count; t++)
                    {
                        writer.BeginFrameData(t);
                        byte[] raw = tracks[t].GetSensorType() == SensorType.Sound
                            ? sound.Skip(f * SoundPerFrame).Take(SoundPerFrame).SelectMany(BitConverter.GetBytes).ToArray()
                            : Enumerable.Repeat(lights(f), Width * Height).ToArray();
                        int length = tracks[t].ReadFrameData(raw, raw.Length, buffer);
                        writer.WriteFrameBytes(0, buffer, 0, length);
                        writer.RecordFrameDuration(0, TimeSpan.FromSeconds((double)f / Fps));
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
                        state.FramesPerSecond = new StatisticalValue(Fps, 0, Fps, Fps);
                        state.BadFramesPerSecond = state.FrameGapsPerSecond = new StatisticalValue(0, 0, 0, 0);
                    }
                    var item = new BinaryContainer();
                    item.Items.Add(track.GetSensorFormat());
                    statistics.Items.Add(item);
                }
                writer.WriteIndex(statistics);
            }
            return path;
        }
    }
}
