// Stand-in for SharpAvi (not served by any registry): the encoder contract and the encoders cymeRo's export offers.
// Uncompressed and Motion JPEG (WPF's JPEG encoder) encode for real; the MPEG-4 encoders are Windows VCM codecs, a
// host this stand-in has none of: it lists none and opens none, as on a machine without them.
namespace SharpAvi.Codecs
{
    using System;
    using System.IO;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    /// <summary>Encodes 32-bit BGR top-down frames.</summary>
    public interface IVideoEncoder
    {
        FourCC Codec { get; }
        BitsPerPixel BitsPerPixel { get; }
        int MaxEncodedSize { get; }
        int EncodeFrame(byte[] source, int srcOffset, byte[] destination, int destOffset, out bool isKeyFrame);
    }

    public class CodecInfo
    {
        public CodecInfo(FourCC codec, string name)
        {
            Codec = codec;
            Name = name;
        }

        public FourCC Codec { get; }

        public string Name { get; }
    }

    /// <summary>Writes frames as 24-bit bottom-up BGR, the layout of an uncompressed AVI.</summary>
    public class UncompressedVideoEncoder : IVideoEncoder
    {
        private readonly int width;
        private readonly int height;
        private readonly int stride;

        public UncompressedVideoEncoder(int width, int height)
        {
            this.width = width;
            this.height = height;
            stride = (width * 3 + 3) & ~3;
        }

        public FourCC Codec => CodecIds.Uncompressed;

        public BitsPerPixel BitsPerPixel => BitsPerPixel.Bpp24;

        public int MaxEncodedSize => stride * height;

        public int EncodeFrame(byte[] source, int srcOffset, byte[] destination, int destOffset, out bool isKeyFrame)
        {
            for (int y = 0; y < height; y++)
            {
                int from = srcOffset + y * width * 4;
                int to = destOffset + (height - 1 - y) * stride;
                for (int x = 0; x < width; x++)
                {
                    destination[to + x * 3] = source[from + x * 4];
                    destination[to + x * 3 + 1] = source[from + x * 4 + 1];
                    destination[to + x * 3 + 2] = source[from + x * 4 + 2];
                }
            }
            isKeyFrame = true;
            return MaxEncodedSize;
        }
    }

    /// <summary>Motion JPEG through WPF's JPEG encoder.</summary>
    public class MJpegWpfVideoEncoder : IVideoEncoder
    {
        private readonly int width;
        private readonly int height;
        private readonly int quality;

        public MJpegWpfVideoEncoder(int width, int height, int quality)
        {
            this.width = width;
            this.height = height;
            this.quality = quality;
        }

        public FourCC Codec => CodecIds.MotionJpeg;

        public BitsPerPixel BitsPerPixel => BitsPerPixel.Bpp24;

        public int MaxEncodedSize => Math.Max(width * height * 4, 1024);

        public int EncodeFrame(byte[] source, int srcOffset, byte[] destination, int destOffset, out bool isKeyFrame)
        {
            var pixels = new byte[width * height * 4];
            Buffer.BlockCopy(source, srcOffset, pixels, 0, pixels.Length);
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4)));
            using (var stream = new MemoryStream(destination, destOffset, destination.Length - destOffset))
            {
                encoder.Save(stream);
                isKeyFrame = true;
                return (int)stream.Position;
            }
        }
    }

    /// <summary>MPEG-4 through a Windows VCM codec: there are none here.</summary>
    public class Mpeg4VcmVideoEncoder : IVideoEncoder
    {
        public static CodecInfo[] GetAvailableCodecs()
        {
            return new CodecInfo[0];
        }

        public Mpeg4VcmVideoEncoder(int width, int height, double fps, int frameCount, int quality, FourCC codec)
        {
            throw new InvalidOperationException("No compatible MPEG-4 encoder found.");
        }

        public FourCC Codec => throw new NotSupportedException();

        public BitsPerPixel BitsPerPixel => throw new NotSupportedException();

        public int MaxEncodedSize => throw new NotSupportedException();

        public int EncodeFrame(byte[] source, int srcOffset, byte[] destination, int destOffset, out bool isKeyFrame) => throw new NotSupportedException();
    }

    /// <summary>Creates the wrapped encoder and hands every call on to it.</summary>
    public class SingleThreadedVideoEncoderWrapper : IVideoEncoder, IDisposable
    {
        private readonly IVideoEncoder encoder;

        public SingleThreadedVideoEncoderWrapper(Func<IVideoEncoder> encoderFactory)
        {
            encoder = encoderFactory();
        }

        public FourCC Codec => encoder.Codec;

        public BitsPerPixel BitsPerPixel => encoder.BitsPerPixel;

        public int MaxEncodedSize => encoder.MaxEncodedSize;

        public int EncodeFrame(byte[] source, int srcOffset, byte[] destination, int destOffset, out bool isKeyFrame)
        {
            lock (encoder)
                return encoder.EncodeFrame(source, srcOffset, destination, destOffset, out isKeyFrame);
        }

        public void Dispose()
        {
            (encoder as IDisposable)?.Dispose();
        }
    }
}
