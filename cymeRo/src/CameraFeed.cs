/*
 * Turns a camera rendering pipeline into an image source. The pipeline's destination byte array is
 * wrapped together with bitmap info supplied by the caller. Byte arrays published by buffers
 * passed to SetBuffer are fed back into the pipeline's Render call.
 */
using System;
using System.Text;
using cytaRia.Imaging;
using cymeRo.Base.VideoSource;

internal sealed class CameraFeed : IImageSource
{
    private readonly ICameraRenderingPipeline<byte[]> outer;
    private readonly int frameCount;
    private readonly IBitmapInfoProvider dataBinding;
    public CameraFeed(ICameraRenderingPipeline<byte[]> outer, int frameCount, BitmapInfo info)
    {
        this.outer = outer;
        this.frameCount = frameCount;
        // The pipeline's Destination array is read only once, here, so the frame buffer stays
        // bound to the array it got at construction.
        this.dataBinding = new FrameBuffer(outer.Destination, info);
    }

    /// <summary>
    /// The format comes from the BitmapInfo passed to the constructor, not from the pipeline.
    /// </summary>
    public BitmapFormat GetFormat() => this.GetImage().GetBitmapInfo().Format;

    public IBitmapInfoProvider GetImage() => this.dataBinding;

    public IFrameBuffer GetBuffer()
    {
        return new SyncByteBuffer(this.frameCount);
    }

    public void SetBuffer(IFrameBuffer buffer)
    {
        // Each frame from the image adds another subscription on the given buffer. Every byte
        // array that buffer publishes is rendered whole, from offset 0 through its full length.
        this.GetImage().Subscribe(frame => buffer.Subscribe(s => this.outer.Render(s, 0, s.Length)));
    }

    private sealed class FrameBuffer : IBitmapInfoProvider, IFrameBuffer
    {
        private readonly SyncByteBuffer queue;
        private readonly BitmapInfo output;
        public FrameBuffer(byte[] buffer, BitmapInfo output)
        {
            this.queue = new SyncByteBuffer(buffer);
            this.output = output;
        }

        public BitmapInfo GetBitmapInfo() => this.output;

        public void Subscribe(Action<byte[]> subscriber)
        {
            this.queue.Subscribe(subscriber);
        }

        public byte[] GetBytes()
        {
            return queue.GetBytes();
        }

        public void Reset()
        {
            this.queue.Reset();
        }
    }
}
