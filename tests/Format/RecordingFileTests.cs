using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using cytaRia.Imaging;
using zalleLixDepthSensorCalibration;
using zalleLixMath;
using zalleLixSkeletonModels;
using zalleLixSkeletonModels.Kinect2;
using Xunit;

namespace cymeRo.Tests.Format
{
    public class RecordingFileTests
    {
        const int Width = 8, Height = 6, Frames = 3;
        static readonly TimeSpan FrameTime = TimeSpan.FromMilliseconds(40);

        static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

        /// <summary>
        /// A JPEG of a flat colour, so decoding gives it back within a few levels.
        /// </summary>
        static byte[] Jpeg(int seed)
        {
            using (var bitmap = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(Color.FromArgb(40 * seed + 20, 100, 200 - 40 * seed));
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// JPEG decoding through GDI+, in place of the WPF decoder that Mono lacks.
        /// </summary>
        sealed class GdiJpegConverters : IConverterFactory, IFrameConverter
        {
            public IFrameConverter CreateConverter(BitmapFormat format) => this;

            public BitmapFormat GetBitmapFormat() => BitmapFormat.Bgr24;

            public int Convert(byte[] source, int offset, int length, byte[] destination, out BitmapInfo info)
            {
                using (var bitmap = new Bitmap(new MemoryStream(source, offset, length)))
                {
                    info = new BitmapInfo { Width = bitmap.Width, Height = bitmap.Height, Format = BitmapFormat.Bgr24 };
                    var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    for (int y = 0; y < info.Height; y++)
                        Marshal.Copy(data.Scan0 + y * data.Stride, destination, y * info.Stride, info.Stride);
                    bitmap.UnlockBits(data);
                    return info.ImageSizeInBytes;
                }
            }
        }

        sealed class Sink : IDepthFrameSink, IOrientationSink, ISkeletonFrameSink
        {
            public readonly List<byte[]> Frames = new List<byte[]>();
            public readonly List<Quaternion> Orientations = new List<Quaternion>();
            public readonly List<K2SkeletonFrame> Skeletons = new List<K2SkeletonFrame>();

            public void PushFrame(IBufferedFrameSource frame, VideoRotation rotation) => frame.Subscribe(bytes => Frames.Add((byte[])bytes.Clone()));
            public void ApplyOrientation(Quaternion orientation) => Orientations.Add(orientation);
            public void PushSkeletonFrame(K2SkeletonFrame frame) => Skeletons.Add(frame);
        }

        /// <summary>
        /// Depth (LZ4, with a background), JPEG colour, raw Bayer, sound, gyro and skeleton tracks, each in its own
        /// segment, made as SourceFactory makes them.
        /// </summary>
        static ISensorDevice[] CreateTracks(PixelBufferPair depthBackground)
        {
            var depth = new DepthCalibrationState { Background = depthBackground };
            depth.SetWidth(Width);
            depth.SetHeight(Height);
            var jpeg = new CameraSettings2();
            jpeg.SetWidth(Width);
            jpeg.SetHeight(Height);
            var bayer = new DepthCalibrationData();
            bayer.SetWidth(Width);
            bayer.SetHeight(Height);
            bayer.SetBayerPattern(BayerPattern.Rggb);
            var sound = new VolumeDimensions();
            sound.SetDepth(2);
            sound.SetWidth(2);
            sound.SetHeight(48000);
            var gyro = new CalibrationProfile();
            gyro.SetBufferSize(FrameWriter.ComputeBufferSize(12, 2));
            return new ISensorDevice[]
            {
                new BackgroundFrameEncoder(true, depth),
                new JpegFrameEncoder2(jpeg),
                new VideoSource2(false, bayer),
                new UncompressedSoundCodec(sound),
                new GyroQuaternionCodec(gyro),
                new SkeletonCodec(new SkeletonConfig(SkeletonModel.Kinect2), null),
            };
        }

        static byte[] Frame(int track, int frame)
        {
            switch (track)
            {
                case 0: return Bytes(Width * Height * 2, frame);
                case 1: return Jpeg(frame);
                case 3: return Bytes(64, frame);
                case 4:
                    var gyro = new FrameWriter(12, 2);
                    gyro.WriteHeader(new Quaternion(1, 0.1 * frame, 0, 0), TimeSpan.Zero);
                    var block = new byte[gyro.GetCapacity()];
                    return block.Take(gyro.CopyTo(block, 0)).ToArray();
                case 5:
                    var skeleton = new SkeletonBinaryWriter(SkeletonModel.Kinect2);
                    skeleton.Write(new K2SkeletonFrame(0) { Floor = new Plane(0, 1, 0, frame) });
                    var bytes = new byte[skeleton.MaxDataSizeInBytes];
                    return bytes.Take(skeleton.Flush(bytes, 0)).ToArray();
                default: return Bytes(Width * Height, frame + 100);
            }
        }

        /// <summary>
        /// Writes the header, the frames and the statistics as CompositeFrameRecorder has them written.
        /// </summary>
        static byte[] Write(ISensorDevice[] tracks)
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
                        byte[] raw = Frame(t, f);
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

        [Fact]
        public void WrittenRecordingPlaysBackThroughTheCodecFactory()
        {
            var background = new PixelBufferPair(Bytes(Width * Height * 2, 3), null);
            byte[] file = Write(CreateTracks(background));

            using (var reader = new FrameReader(new MemoryStream(file), true))
            {
                Assert.Equal(Frames, reader.FrameCount);
                var info = reader.GetRecordingInfo();
                Assert.Equal(25, info.FramesPerSecond);
                Assert.Equal(new[] { SensorType.Depth, SensorType.Color, SensorType.Color, SensorType.Sound, SensorType.Gyro, SensorType.Skeleton },
                             info.GetFrameEntries().Select(e => e.GetFrameInfo()).ToArray());

                // As FramePlayer builds its tracks: sound has no track of its own, DeviceInfo2 reads it.
                var factory = new CodecFactory(new GdiJpegConverters());
                var tracks = new IDeviceInfo2[6];
                var sinks = new Sink[6];
                for (int t = 0; t < 6; t++)
                {
                    var entry = info.GetFrameEntries()[t].GetFrameList()[0];
                    Assert.Equal(t != 3, factory.IsSupported(entry.GetSensorCode()));
                    if (t == 3)
                        continue;
                    tracks[t] = factory.Create(t, 0, entry, reader.GetFrameReader().GetFrameList()[t].GetChildren()[0], false);
                    tracks[t].SetFrameSink(sinks[t] = new Sink());
                }
                var sound = DeviceInfo2.Create(reader);
                var soundFrames = new List<byte[]>();

                var depth = (DeviceSource)tracks[0];
                Assert.Equal(1, depth.GetDeviceState().TotalFrameGaps);
                depth.RequestBackground(true);
                Assert.Equal(background.primary, sinks[0].Frames.Single());
                sinks[0].Frames.Clear();

                for (int f = 0; f < Frames; f++)
                {
                    Assert.True(reader.IsFrameAvailable(f));
                    Assert.Equal(TimeSpan.FromTicks(FrameTime.Ticks * f), reader.GetFrameData().GetTimestamp(0, 0));
                    foreach (var track in tracks.Where(t => t != null))
                        track.SetDataReader(reader.GetFrameData());
                    sound.Read((bytes, offset, length) => soundFrames.Add(bytes.Skip(offset).Take(length).ToArray()));
                }

                Assert.Equal(Enumerable.Range(0, Frames).Select(f => Frame(0, f)), sinks[0].Frames);
                Assert.Equal(Enumerable.Range(0, Frames).Select(f => Frame(2, f)), sinks[2].Frames);
                Assert.Equal(Enumerable.Range(0, Frames).Select(f => Frame(3, f)), soundFrames);
                Assert.Equal(Enumerable.Range(0, Frames).Select(f => 0.1 * f), sinks[4].Orientations.Select(q => q.X));
                Assert.Equal(Enumerable.Range(0, Frames).Select(f => (double)f), sinks[5].Skeletons.Select(s => s.Floor.D));
                // Flat JPEG colours come back within a few levels (blue, green, red).
                for (int f = 0; f < Frames; f++)
                    Assert.All(sinks[1].Frames[f].Select((value, i) => Math.Abs(value - new[] { 200 - 40 * f, 100, 40 * f + 20 }[i % 3])), d => Assert.InRange(d, 0, 4));
                Assert.False(reader.IsFrameAvailable(Frames));
            }
        }

        /// <summary>
        /// Background evaluation: frames reach the views through FrameForwarder; depth leaves out missing samples.
        /// </summary>
        [Fact]
        public void BackgroundIsTheMeanOfTheFramesSeen()
        {
            var depth = new PixelBuffer(4);
            var bayer = new MonoView(2);
            foreach (var frame in new[] { new byte[] { 10, 0, 0, 0 }, new byte[] { 20, 0, 7, 0 } })
            {
                new FrameForwarder(depth).PushFrame(new ForwardingFrameChannel(null, new SyncByteBuffer(frame)), VideoRotation.None);
                bayer.ProcessFrame(new byte[] { frame[0], frame[2] });
            }
            Assert.Equal(new byte[] { 15, 0, 7, 0 }, depth.GetBackgroundImage().primary);
            Assert.Equal(new byte[] { 15, 3 }, bayer.GetBackgroundImage().primary);
            Assert.True(new DepthView(1).GetBackgroundImage().IsEmpty());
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
        public void ANegativeFrameTimeReadsBack()
        {
            var stream = new MemoryStream();
            new BinaryWriter(stream).WriteTimeSpan(TimeSpan.FromMilliseconds(-40));
            stream.Position = 0;
            Assert.Equal(TimeSpan.FromMilliseconds(-40), new BinaryReader(stream).ReadTimeSpan());
        }

        [Fact]
        public void EmptyOrTruncatedFileOrOtherVersionIsRefused()
        {
            Assert.Throws<InvalidFrameException>(() => new FrameReader(new MemoryStream(), true));
            byte[] file = Write(CreateTracks(PixelBufferPair.Empty));
            Assert.Throws<InvalidFrameException>(() => new FrameReader(new MemoryStream(file, 0, file.Length - 10), true));
            // The version follows the 4-byte marker.
            file[4] = 3;
            Assert.Throws<InvalidFrameException>(() => new FrameReader(new MemoryStream(file), true));
        }
    }
}
