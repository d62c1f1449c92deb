using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cytaRia.Imaging;
using zalleLixMath;
using zalleLixSkeletonModels;
using Xunit;

namespace cymeRo.Tests.Format
{
    public class RecordingFileTests
    {
        const int Width = 8, Height = 6, Frames = 3;
        static readonly TimeSpan FrameTime = TimeSpan.FromMilliseconds(40);

        static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

        /// <summary>
        /// Depth (LZ4 with background), Bayer (raw), sound and gyro tracks, each in its own segment as
        /// CompositeFrameRecorder lays them out.
        /// </summary>
        static ISensorDevice[] CreateTracks(PixelBufferPair depthBackground)
        {
            var depth = new DepthCalibrationState { Background = depthBackground };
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
            var gyro = new CalibrationProfile();
            gyro.SetFormatVersion(FrameWriter.ComputeBufferSize(12, 2));
            return new ISensorDevice[]
            {
                new BackgroundFrameEncoder(true, depth),
                new VideoSource2(false, bayer),
                new UncompressedSoundCodec(sound),
                new GyroQuaternionCodec(gyro),
                new SkeletonCodec(new SkeletonConfig(SkeletonModel.Unknown), null),
            };
        }

        static byte[] Write(ISensorDevice[] tracks, Func<int, int, byte[]> frame)
        {
            var header = new CaptureMetadata();
            header.FramesPerSecond = 25;
            foreach (var track in tracks)
            {
                var block = new ConfigBlock();
                block.SetKind(track.GetSensorType());
                block.Entries.Add(track.GetDeviceInfo());
                header.Segments.Add(block);
            }
            var stream = new MemoryStream();
            using (var writer = new FrameStreamWriter(stream))
            {
                writer.WriteHeader(header);
                var buffer = new byte[1 << 16];
                for (int f = 0; f < Frames; f++)
                {
                    Assert.Equal(f, writer.BeginFrame());
                    for (int t = 0; t < tracks.Length; t++)
                    {
                        writer.BeginFrameData(t);
                        byte[] raw = frame(t, f);
                        int length = tracks[t].ReadFrameData(raw, raw.Length, buffer);
                        writer.WriteFrameBytes(0, buffer, 0, length);
                        writer.RecordFrameDuration(0, TimeSpan.FromTicks(FrameTime.Ticks * f));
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
                        state.FramesPerSecond = new StatisticalValue(25, 0.5, 24, 26);
                        state.BadFramesPerSecond = state.FrameGapsPerSecond = new StatisticalValue(0, 0, 0, 0);
                        state.TotalFrameGaps = 1;
                    }
                    var item = new BinaryContainer();
                    item.Items.Add(track.GetSensorFormat());
                    statistics.Items.Add(item);
                }
                writer.WriteIndex(statistics);
                return stream.ToArray();
            }
        }

        static int FrameLength(int track) => track == 0 ? Width * Height * 2 : track == 3 ? FrameWriter.HeaderLength + 24 : Width * Height;

        [Fact]
        public void WrittenRecordingReadsBackThroughTheCodecs()
        {
            var background = new PixelBufferPair(Bytes(Width * Height * 2, 3), null);
            var tracks = CreateTracks(background);
            byte[] file = Write(tracks, (t, f) => Bytes(FrameLength(t), t * 10 + f));

            using (var reader = new FrameReader(new MemoryStream(file), true))
            {
                Assert.Equal(Frames, reader.FrameCount);
                var info = reader.GetRecordingInfo();
                Assert.Equal(25, info.FramesPerSecond);
                var resolver = new CodecResolver();
                var entries = info.GetFrameEntries();
                Assert.Equal(new[] { SensorType.Depth, SensorType.Color, SensorType.Sound, SensorType.Gyro, SensorType.Skeleton }, entries.Select(e => e.GetFrameInfo()).ToArray());
                var codecs = entries.Select((e, t) => resolver.Create(e.GetFrameList()[0], reader.GetFrameReader().GetFrameList()[t].GetChildren()[0])).ToArray();

                Assert.Equal(background, ((IFrameStream)codecs[0]).Background);
                Assert.Equal(1, ((IFrameStream)codecs[1]).GetStatistics().TotalFrameGaps);
                Assert.Equal(25, ((IFrameStream)codecs[1]).GetStatistics().FramesPerSecond.Average);
                for (int f = 0; f < Frames; f++)
                {
                    Assert.True(reader.IsFrameAvailable(f));
                    var data = reader.GetFrameData();
                    for (int t = 0; t < tracks.Length - 1; t++)
                    {
                        data.GetRange(t, 0, out int length, out int offset);
                        var decoded = new byte[FrameLength(t)];
                        Assert.Equal(decoded.Length, codecs[t].Decode(data.GetRawData(), offset, length, decoded));
                        Assert.Equal(Bytes(FrameLength(t), t * 10 + f), decoded);
                        Assert.Equal(TimeSpan.FromTicks(FrameTime.Ticks * f), data.GetTimestamp(t, 0));
                    }
                }
                Assert.False(reader.IsFrameAvailable(Frames));
            }
        }

        [Fact]
        public void LzfRoundTrips()
        {
            var codec = new LzfCodec();
            byte[] raw = Enumerable.Range(0, 5000).Select(i => (byte)(i % 50 < 30 ? 0 : i * 13)).ToArray();
            var packed = new byte[raw.Length * 2];
            int packedLength = codec.TransformBlock(raw, 0, raw.Length, packed, packed.Length);
            Assert.InRange(packedLength, 1, raw.Length - 1);
            var unpacked = new byte[raw.Length];
            Assert.Equal(raw.Length, codec.TransformFinalBlock(packed, 0, packedLength, unpacked, unpacked.Length));
            Assert.Equal(raw, unpacked);
        }

        [Fact]
        public void TruncatedFileOrOtherVersionIsRefused()
        {
            byte[] file = Write(CreateTracks(PixelBufferPair.Empty), (t, f) => Bytes(FrameLength(t), f));
            Assert.ThrowsAny<IOException>(() => new FrameReader(new MemoryStream(file, 0, file.Length - 10), true));
            // The version follows the 4-byte marker.
            file[4] = 3;
            Assert.Throws<InvalidFrameException>(() => new FrameReader(new MemoryStream(file), true));
        }
    }
}
