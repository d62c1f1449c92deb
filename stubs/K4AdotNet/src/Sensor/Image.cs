// Stand-in: replaces Image and Capture of K4AdotNet (the Azure Kinect Sensor SDK wrapper, which no registry serves).
// As in the SDK, an image's memory is native and shared by reference: every Image object (and every image read
// from a capture) is one reference and must be disposed. Only the members the files call.
using System;
using System.Runtime.InteropServices;

namespace K4AdotNet.Sensor
{
    public sealed class Image : IDisposable
    {
        private sealed class Memory
        {
            public IntPtr Buffer;
            public int References = 1;
        }

        private readonly Memory memory;
        private bool disposed;

        public Image(ImageFormat format, int widthPixels, int heightPixels)
            : this(format, widthPixels, heightPixels, format == ImageFormat.ColorBgra32 ? 4 * widthPixels : 2 * widthPixels)
        {
        }

        public Image(ImageFormat format, int widthPixels, int heightPixels, int strideBytes)
            : this(format, widthPixels, heightPixels, strideBytes * heightPixels, default, default)
        {
        }

        internal Image(ImageFormat format, int widthPixels, int heightPixels, int sizeBytes, Microseconds64 deviceTimestamp, Nanoseconds64 systemTimestamp)
            : this(new Memory { Buffer = Marshal.AllocHGlobal(sizeBytes) }, format, widthPixels, heightPixels, sizeBytes, deviceTimestamp, systemTimestamp)
        {
        }

        private Image(Memory memory, ImageFormat format, int widthPixels, int heightPixels, int sizeBytes, Microseconds64 deviceTimestamp, Nanoseconds64 systemTimestamp)
        {
            this.memory = memory;
            Format = format;
            WidthPixels = widthPixels;
            HeightPixels = heightPixels;
            SizeBytes = sizeBytes;
            DeviceTimestamp = deviceTimestamp;
            SystemTimestamp = systemTimestamp;
        }

        public ImageFormat Format { get; }
        public int WidthPixels { get; }
        public int HeightPixels { get; }
        public int SizeBytes { get; }
        public Microseconds64 DeviceTimestamp { get; }
        public Nanoseconds64 SystemTimestamp { get; }

        public IntPtr Buffer
        {
            get
            {
                if (disposed)
                    throw new ObjectDisposedException(nameof(Image));
                return memory.Buffer;
            }
        }

        public void CopyTo(byte[] dst) => Marshal.Copy(Buffer, dst, 0, Math.Min(dst.Length, SizeBytes));

        public void CopyTo(short[] dst) => Marshal.Copy(Buffer, dst, 0, Math.Min(dst.Length, SizeBytes / 2));

        public void FillFrom(short[] src) => Marshal.Copy(src, 0, Buffer, Math.Min(src.Length, SizeBytes / 2));

        internal void FillFrom(byte[] src) => Marshal.Copy(src, 0, Buffer, Math.Min(src.Length, SizeBytes));

        internal Image DuplicateReference()
        {
            lock (memory)
            {
                memory.References++;
            }
            return new Image(memory, Format, WidthPixels, HeightPixels, SizeBytes, DeviceTimestamp, SystemTimestamp);
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            lock (memory)
            {
                if (--memory.References == 0)
                    Marshal.FreeHGlobal(memory.Buffer);
            }
        }
    }

    public sealed class Capture : IDisposable
    {
        private readonly Image depthImage;
        private readonly Image colorImage;

        /// <summary>Takes over the references it is given.</summary>
        internal Capture(Image depthImage, Image colorImage)
        {
            this.depthImage = depthImage;
            this.colorImage = colorImage;
        }

        /// <summary>A new reference to the depth image, or <c>null</c>; the caller disposes it.</summary>
        public Image DepthImage => depthImage?.DuplicateReference();

        /// <summary>A new reference to the colour image, or <c>null</c>; the caller disposes it.</summary>
        public Image ColorImage => colorImage?.DuplicateReference();

        public void Dispose()
        {
            depthImage?.Dispose();
            colorImage?.Dispose();
        }
    }
}
