// Stand-in for SharpAvi (not served by any registry): the AVI writer and the streams cymeRo writes into. It writes a
// RIFF AVI 1.0 file (header list, 'movi' list, 'idx1' index), so a file stays within the 2 GB of AVI 1.0.
namespace SharpAvi.Output
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading.Tasks;
    using SharpAvi.Codecs;

    public interface IAviVideoStream
    {
        string Name { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        void WriteFrame(bool isKeyFrame, byte[] frameData, int startIndex, int length);
        Task WriteFrameAsync(bool isKeyFrame, byte[] frameData, int startIndex, int length);
    }

    public interface IAviAudioStream
    {
        void WriteBlock(byte[] data, int startIndex, int length);
        Task WriteBlockAsync(byte[] data, int startIndex, int length);
    }

    /// <summary>
    /// Streams are added before the first frame; the header is written with the first chunk and written again, with
    /// the final counts, when the file is closed.
    /// </summary>
    public class AviWriter
    {
        private readonly object sync = new object();
        private readonly BinaryWriter file;
        private readonly List<AviStream> streams = new List<AviStream>();
        private readonly List<uint[]> index = new List<uint[]>();
        private long moviPosition = -1;
        private bool closed;

        public AviWriter(string fileName)
        {
            file = new BinaryWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read));
        }

        public decimal FramesPerSecond { get; set; } = 1;

        public IAviVideoStream AddEncodingVideoStream(IVideoEncoder encoder, bool ownsEncoder = true, int width = 1, int height = 1)
        {
            return (IAviVideoStream)Add(new EncodingVideoStream(this, encoder) { Width = width, Height = height });
        }

        public IAviAudioStream AddAudioStream(int channelCount = 1, int samplesPerSecond = 44100, int bitsPerSample = 16)
        {
            return (IAviAudioStream)Add(new AudioStream(this, channelCount, samplesPerSecond, bitsPerSample));
        }

        private AviStream Add(AviStream stream)
        {
            lock (sync)
            {
                if (moviPosition >= 0)
                    throw new InvalidOperationException("No stream can be added once frames are written.");
                stream.Index = streams.Count;
                streams.Add(stream);
                return stream;
            }
        }

        /// <summary>Writes the index and the final header; later calls do nothing.</summary>
        public void Close()
        {
            lock (sync)
            {
                if (closed)
                    return;
                closed = true;
                if (moviPosition < 0)
                    WriteHeader();
                long moviEnd = file.BaseStream.Position;
                file.Write(Encoding.ASCII.GetBytes("idx1"));
                file.Write(index.Count * 16);
                foreach (var entry in index)
                    foreach (var value in entry)
                        file.Write(value);
                long end = file.BaseStream.Position;
                file.Seek(0, SeekOrigin.Begin);
                WriteHeader();
                file.Seek((int)moviPosition - 4, SeekOrigin.Begin);
                file.Write((uint)(moviEnd - moviPosition));
                file.Seek(4, SeekOrigin.Begin);
                file.Write((uint)(end - 8));
                file.Close();
            }
        }

        internal void WriteChunk(AviStream stream, byte[] data, int offset, int length, bool isKeyFrame)
        {
            lock (sync)
            {
                if (closed)
                    throw new ObjectDisposedException(nameof(AviWriter));
                if (moviPosition < 0)
                    WriteHeader();
                uint id = FourCCValue(stream.Index.ToString("00") + stream.ChunkSuffix);
                index.Add(new[] { id, isKeyFrame ? 0x10u : 0u, (uint)(file.BaseStream.Position - moviPosition), (uint)length });
                file.Write(id);
                file.Write(length);
                file.Write(data, offset, length);
                if (length % 2 != 0)
                    file.Write((byte)0);
                stream.ChunkWritten(length);
            }
        }

        private void WriteHeader()
        {
            var video = streams.Find(s => s is EncodingVideoStream) as EncodingVideoStream;
            var header = new MemoryStream();
            var w = new BinaryWriter(header);
            w.Write(Encoding.ASCII.GetBytes("hdrl"));
            Chunk(w, "avih", h =>
            {
                h.Write((uint)Math.Round(1000000m / FramesPerSecond));
                h.Write(0u);
                h.Write(0u);
                h.Write(0x10u);
                h.Write(video?.Length ?? 0u);
                h.Write(0u);
                h.Write(streams.Count);
                h.Write(0u);
                h.Write(video?.Width ?? 0);
                h.Write(video?.Height ?? 0);
                h.Write(new byte[16]);
            });
            foreach (var stream in streams)
            {
                var list = new MemoryStream();
                var l = new BinaryWriter(list);
                l.Write(Encoding.ASCII.GetBytes("strl"));
                stream.WriteHeaders(l);
                if (stream.Name != null)
                    Chunk(l, "strn", n => n.Write(Encoding.ASCII.GetBytes(stream.Name + "\0")));
                Chunk(w, "LIST", s => s.Write(list.ToArray()));
            }
            file.Write(Encoding.ASCII.GetBytes("RIFF"));
            file.Write(0u);
            file.Write(Encoding.ASCII.GetBytes("AVI "));
            Chunk(file, "LIST", s => s.Write(header.ToArray()));
            file.Write(Encoding.ASCII.GetBytes("LIST"));
            file.Write(4u);
            file.Write(Encoding.ASCII.GetBytes("movi"));
            moviPosition = file.BaseStream.Position - 4;
        }

        /// <summary>A RIFF chunk: its code, its size and its data, padded to an even length.</summary>
        internal static void Chunk(BinaryWriter writer, string code, Action<BinaryWriter> writeData)
        {
            var data = new MemoryStream();
            writeData(new BinaryWriter(data));
            writer.Write(Encoding.ASCII.GetBytes(code));
            writer.Write((uint)data.Length);
            writer.Write(data.ToArray());
            if (data.Length % 2 != 0)
                writer.Write((byte)0);
        }

        internal static uint FourCCValue(string code) => (uint)new FourCC(code);

        /// <summary>The stream header ('strh'): type, handler, scale and rate, length, buffer size, sample size, frame.</summary>
        internal static void StreamHeader(BinaryWriter writer, string type, FourCC handler, uint scale, uint rate, uint length, uint bufferSize, uint sampleSize, int width, int height)
        {
            Chunk(writer, "strh", h =>
            {
                h.Write(FourCCValue(type));
                h.Write((uint)handler);
                h.Write(0u);
                h.Write(0u);
                h.Write(0u);
                h.Write(scale);
                h.Write(rate);
                h.Write(0u);
                h.Write(length);
                h.Write(bufferSize);
                h.Write(-1);
                h.Write(sampleSize);
                h.Write((short)0);
                h.Write((short)0);
                h.Write((short)width);
                h.Write((short)height);
            });
        }

        internal abstract class AviStream
        {
            protected AviStream(AviWriter writer)
            {
                Writer = writer;
            }

            protected AviWriter Writer { get; }

            public int Index { get; set; }

            public string Name { get; set; }

            public uint Length { get; private set; }

            public uint MaxChunk { get; private set; }

            public abstract string ChunkSuffix { get; }

            public abstract void WriteHeaders(BinaryWriter writer);

            public virtual void ChunkWritten(int length)
            {
                Length++;
                MaxChunk = Math.Max(MaxChunk, (uint)length);
            }
        }

        private sealed class EncodingVideoStream : AviStream, IAviVideoStream
        {
            private readonly IVideoEncoder encoder;
            private byte[] encoded;

            public EncodingVideoStream(AviWriter writer, IVideoEncoder encoder) : base(writer)
            {
                this.encoder = encoder;
            }

            public int Width { get; set; }

            public int Height { get; set; }

            public override string ChunkSuffix => encoder.Codec == CodecIds.Uncompressed ? "db" : "dc";

            public void WriteFrame(bool isKeyFrame, byte[] frameData, int startIndex, int length)
            {
                lock (encoder)
                {
                    if (encoded == null)
                        encoded = new byte[encoder.MaxEncodedSize];
                    int size = encoder.EncodeFrame(frameData, startIndex, encoded, 0, out isKeyFrame);
                    Writer.WriteChunk(this, encoded, 0, size, isKeyFrame);
                }
            }

            public Task WriteFrameAsync(bool isKeyFrame, byte[] frameData, int startIndex, int length)
            {
                WriteFrame(isKeyFrame, frameData, startIndex, length);
                return Task.FromResult(true);
            }

            public override void WriteHeaders(BinaryWriter writer)
            {
                var fps = Writer.FramesPerSecond;
                StreamHeader(writer, "vids", encoder.Codec, 1000, (uint)Math.Round(fps * 1000), Length, MaxChunk, 0, Width, Height);
                Chunk(writer, "strf", f =>
                {
                    f.Write(40);
                    f.Write(Width);
                    f.Write(Height);
                    f.Write((short)1);
                    f.Write((short)encoder.BitsPerPixel);
                    f.Write((uint)encoder.Codec);
                    f.Write(encoder.MaxEncodedSize);
                    f.Write(new byte[16]);
                });
            }
        }

        private sealed class AudioStream : AviStream, IAviAudioStream
        {
            private readonly int channels;
            private readonly int samplesPerSecond;
            private readonly int bitsPerSample;
            private long bytes;

            public AudioStream(AviWriter writer, int channels, int samplesPerSecond, int bitsPerSample) : base(writer)
            {
                this.channels = channels;
                this.samplesPerSecond = samplesPerSecond;
                this.bitsPerSample = bitsPerSample;
            }

            private int BlockAlign => channels * bitsPerSample / 8;

            public override string ChunkSuffix => "wb";

            public void WriteBlock(byte[] data, int startIndex, int length)
            {
                Writer.WriteChunk(this, data, startIndex, length, true);
            }

            public Task WriteBlockAsync(byte[] data, int startIndex, int length)
            {
                WriteBlock(data, startIndex, length);
                return Task.FromResult(true);
            }

            public override void ChunkWritten(int length)
            {
                base.ChunkWritten(length);
                bytes += length;
            }

            public override void WriteHeaders(BinaryWriter writer)
            {
                StreamHeader(writer, "auds", new FourCC(0), (uint)BlockAlign, (uint)(samplesPerSecond * BlockAlign), (uint)(bytes / BlockAlign), MaxChunk, (uint)BlockAlign, 0, 0);
                Chunk(writer, "strf", f =>
                {
                    f.Write((short)1);
                    f.Write((short)channels);
                    f.Write(samplesPerSecond);
                    f.Write(samplesPerSecond * BlockAlign);
                    f.Write((short)BlockAlign);
                    f.Write((short)bitsPerSample);
                    f.Write((short)0);
                });
            }
        }
    }
}
