/*
 * Feeds frames from a video source into a bitmap, either passing the caller's buffer straight
 * through or converting it to Bgr32. The constructor picks a direct path when the input and output
 * formats match, and a converting path otherwise. GetBuffer hands out buffers sized for the input
 * format, SetBuffer passes a filled one to the path's Write, and GetImage and GetFormat expose the
 * path's output. Reads of frame bytes are bracketed by a GetBytes/Reset pair.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

internal sealed class ConvertingBitmapSource : IImageSource
{
    private readonly int bufferSize;
    private readonly IBitmapPath path;

    public ConvertingBitmapSource(IVideoSource2 source, cytaRia.Imaging.BitmapFormat inputFormat, cytaRia.Imaging.BitmapFormat outputFormat = cytaRia.Imaging.BitmapFormat.Bgr32)
    {
        // Sized by the input format, not the output format: a 640 x 480 source at 3 bytes per
        // pixel needs 640 * 480 * 3 = 921600 bytes.
        this.bufferSize = source.GetWidth() * source.GetHeight() * cytaRia.Imaging.BitmapFormatExtensions.BytesPerPixel(inputFormat);

        if (inputFormat != outputFormat)
        {
            this.path = new ConvertingBitmapPath(source.GetWidth(), source.GetHeight(), inputFormat, outputFormat);
        }
        else
        {
            this.path = new DirectBitmapPath(source.GetWidth(), source.GetHeight(), inputFormat);
        }
    }

    public IFrameBuffer GetBuffer()
    {
        // Each call allocates a new buffer; none are pooled or reused.
        return new SyncByteBuffer(this.bufferSize);
    }

    [SpecialName]
    public cytaRia.Imaging.BitmapFormat GetFormat()
    {
        // This is the input format on the direct path and Bgr32 on the converting path.
        return this.path.GetInfoHolder()
                   .GetBitmapInfo()
                   .Format;
    }

    [SpecialName]
    public IBitmapInfoProvider GetImage()
    {
        return this.path.GetInfoHolder();
    }

    public void SetBuffer(IFrameBuffer buffer)
    {
        this.path.Write(buffer);
    }

    private sealed class DirectBitmapPath : IBitmapPath
    {
        private readonly BitmapBuffer buffer;

        public DirectBitmapPath(int width, int height, cytaRia.Imaging.BitmapFormat format)
        {
            this.buffer = new BitmapBuffer(width, height, format);
        }

        [SpecialName]
        public IBitmapInfoProvider GetInfoHolder()
        {
            return this.buffer;
        }

        public void Write(IFrameBuffer target)
        {
            // No bytes are copied; later reads go straight to the given buffer.
            this.buffer.SetTarget(target);
        }

        internal sealed class BitmapBuffer : IBitmapInfoProvider, IFrameBuffer
        {
            private readonly object syncRoot;

            private IFrameBuffer target;
            private cytaRia.Imaging.BitmapInfo info;

            public BitmapBuffer(int width, int height, cytaRia.Imaging.BitmapFormat format)
            {
                this.syncRoot = new object();

                var bitmapInfo = default(cytaRia.Imaging.BitmapInfo);

                bitmapInfo.Width = width;
                bitmapInfo.Height = height;

                bitmapInfo.Format = format;

                this.SetInfo(bitmapInfo);
            }

            public void SetTarget(IFrameBuffer target)
            {
                // Waits while a reader holds the lock between GetBytes and Reset, so the target
                // cannot change in the middle of a read.
                lock (this.syncRoot)
                {
                    this.target = target;
                }
            }

            [SpecialName]
            public cytaRia.Imaging.BitmapInfo GetBitmapInfo()
            {
                return this.info;
            }

            private void SetInfo(cytaRia.Imaging.BitmapInfo bitmapInfo)
            {
                this.info = bitmapInfo;
            }

            public byte[] GetBytes()
            {
                // The lock stays held after returning, and Reset releases it. Each GetBytes must
                // therefore be followed by Reset on the same thread, as Monitor requires.
                Monitor.Enter(this.syncRoot);

                try
                {
                    return this.target.GetBytes();
                }
                catch (Exception)
                {
                    // No Reset will follow a failed read, so the lock is released here before
                    // rethrowing.
                    Monitor.Exit(this.syncRoot);

                    throw;
                }
            }

            public void Reset()
            {
                this.target.Reset();
                Monitor.Exit(this.syncRoot);
            }

            public void Subscribe(Action<byte[]> action)
            {
                lock (this.syncRoot)
                {
                    this.target.Subscribe(action);
                }
            }
        }
    }

    private sealed class ConvertingBitmapPath : IBitmapPath
    {
        private readonly BitmapInfoSource output;
        private readonly Action<byte[], byte[]> converter;

        public ConvertingBitmapPath(int width, int height, cytaRia.Imaging.BitmapFormat formatIn, cytaRia.Imaging.BitmapFormat formatOut)
        {
            this.output = new BitmapInfoSource(width, height, formatOut);

            // Only Bgr32 output is converted to; this check runs after output is already built.
            if (formatOut != cytaRia.Imaging.BitmapFormat.Bgr32)
            {
                throw new NotSupportedException(string.Format(EncryptedResourceLoader.GetString(382290202), formatOut));
            }

            // Rgb24 input has its channels reordered and Bgr24 input is repacked; any other input
            // format throws.
            switch (formatIn)
            {
                case cytaRia.Imaging.BitmapFormat.Rgb24:
                {
                    this.converter = (src, dst) =>
                              {
                                  // For a 2 x 2 frame pixelCount is 4, so four pixels are read at
                                  // the Rgb24 stride and written at the output format's stride.
                                  int pixelCount = this.output.GetBitmapInfo()
                                                .Width *
                                            this.output.GetBitmapInfo()
                                                .Height;

                                  cytaRia.Imaging.ImageConverters.RgbToBgr(src, cytaRia.Imaging.BitmapFormatExtensions.BytesPerPixel(cytaRia.Imaging.BitmapFormat.Rgb24), pixelCount, dst,
                                                                              cytaRia.Imaging.BitmapFormatExtensions.BytesPerPixel(this.output.GetBitmapInfo()
                                                                                                                                          .Format));
                              };
                    break;
                }

                case cytaRia.Imaging.BitmapFormat.Bgr24:
                {
                    this.converter = this.CopyBgr;
                    break;
                }

                default:
                {
                    throw new NotSupportedException(string.Format(EncryptedResourceLoader.GetString(382290291), formatIn));
                }
            }
        }

        [SpecialName]
        public IBitmapInfoProvider GetInfoHolder()
        {
            return this.output;
        }

        public void Write(IFrameBuffer source)
        {
            // The source is opened first and the output second. The nested finally blocks reset
            // them in reverse order, so each Reset matches its GetBytes even when the converter or
            // output.GetBytes throws.
            byte[] bytesIn  = source.GetBytes();
            byte[] bytesOut;

            try
            {
                bytesOut = this.output.GetBytes();
                try
                {
                    this.converter(bytesIn, bytesOut);
                }
                finally
                {
                    this.output.Reset();
                }
            }
            finally
            {
                source.Reset();
            }
        }

        /// <summary>
        /// Keeps the channel order and only repacks each pixel from the Bgr24 stride to the output
        /// stride.
        /// </summary>
        private void CopyBgr(byte[] src, byte[] dst)
        {
            int pixelCount = this.output.GetBitmapInfo()
                         .Width *
                      this.output.GetBitmapInfo()
                          .Height;

            cytaRia.Imaging.ImageConverters.BgrToBgr(src, cytaRia.Imaging.BitmapFormatExtensions.BytesPerPixel(cytaRia.Imaging.BitmapFormat.Bgr24), pixelCount, dst,
                                                        cytaRia.Imaging.BitmapFormatExtensions.BytesPerPixel(this.output.GetBitmapInfo()
                                                                                                                    .Format));
        }
    }

    /// <summary>
    /// Lets the outer class treat both paths alike: GetInfoHolder exposes the output and Write
    /// takes a frame.
    /// </summary>
    private interface IBitmapPath
    {
        [SpecialName]
        IBitmapInfoProvider GetInfoHolder();

        void Write(IFrameBuffer buffer);
    }
}
