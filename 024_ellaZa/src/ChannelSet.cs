/*
 * Exposes the camera streams of a session's color track for per-index pixel capture. The
 * constructor finds the color chunk and pairs each item of that container with the skeleton-group
 * member at the same position. For each pair it creates a stopped CameraStream whose current frame
 * is a private OutputBuffer. Capture lends the caller's byte array to that buffer, hands the
 * stream the session's reader, and returns the buffer's array and bitmap info.
 */
using cytaRia.Imaging;
using System;

internal sealed class ChannelSet
{
    private readonly IFrameSession streamer;
    private readonly CameraStream[] streams;
    private readonly int channelIndex;
    private readonly int channelCount;

    public ChannelSet(IFrameSession streamer, IConverterFactory converterFactory)
    {
        this.streamer = streamer;
        // A negative result means no color track was found, and every later container or group
        // lookup uses this index.
        this.channelIndex = ChunkExtensions.FindChunkIndex(streamer.GetVideoFrame(), TrackKind.Color);

        if (ChannelIndex() >= 0)
        {
            var container = streamer.GetVideoFrame().GetContainers()[ChannelIndex()];
            // The video container and the skeleton group are chosen by the same index, and the
            // loop below pairs item i with member i.
            var skeletonGroup = streamer.GetSkeletonFrames().GetGroups()[ChannelIndex()];

            channelCount = container.GetItems().Count;

            var registry = new CodecRegistry(converterFactory);

            streams = new CameraStream[ChannelCount()];
            for (int i = 0; i < streams.Length; i++)
            {
                var item = container.GetItems()[i];
                var source = skeletonGroup.GetMembers()[i];

                var stream = registry.Create(ChannelIndex(), i, item, source, false) as CameraStream;
                stream.SetCurrentFrame(new OutputBuffer());
                stream.SetRunning(false);

                streams[i] = stream;
            }
        }
        else
        {
            channelCount = 0;
            // With no color track there are no streams, so GetWidth, GetHeight, GetFormat and
            // Capture throw for any index.
            streams = new CameraStream[0];
        }
    }

    public int ChannelIndex()
    {
        return channelIndex;
    }

    public int ChannelCount()
    {
        return channelCount;
    }

    public int GetWidth(int index)
    {
        return streams[index].SourceWidth();
    }

    public int GetHeight(int index)
    {
        return streams[index].SourceHeight();
    }

    public BitmapFormat GetFormat(int index)
    {
        return streams[index].GetBitmapFormat();
    }

    public BitmapInfo Capture(int index, ref byte[] bytes)
    {
        var stream = streams[index];
        var sink = stream.CurrentFrame() as OutputBuffer;

        sink.SetPixels(bytes);

        stream.SetReader(streamer.GetReader());

        // bytes is passed by ref because the buffer may have swapped in a larger array, and the
        // caller receives whatever array the buffer holds now.
        bytes = sink.Pixels();
        var bitmapInfo = sink.Info();

        return bitmapInfo;
    }

    private sealed class OutputBuffer : IFrameConsumer, FrameData
    {
        private byte[] bytes;
        private BitmapInfo bitmapInfo;

        public byte[] Pixels()
        {
            var result = bytes;
            return result;
        }

        public void SetPixels(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public BitmapInfo Info()
        {
            var result = bitmapInfo;
            return result;
        }

        private void SetInfo(BitmapInfo bitmapInfo)
        {
            this.bitmapInfo = bitmapInfo;
        }

        public void ConsumeFrame(IBitmapFrame frame)
        {
            // The array is reused unless it is missing or too small. With ImageSizeInBytes 1200, a
            // 1000-byte array is replaced by a new 1200-byte one, while a 1500-byte array is kept.
            if (Pixels() == null || Pixels().Length < frame.GetBitmapInfo().ImageSizeInBytes)
            {
                SetPixels(new byte[frame.GetBitmapInfo().ImageSizeInBytes]);
            }

            frame.ReadPixels(CopyPixels);

            SetInfo(frame.GetBitmapInfo());
        }

        private void CopyPixels(byte[] pixels)
        {
            // Both offsets are 0, so in a reused larger array the bytes past pixels.Length keep
            // their earlier contents.
            Buffer.BlockCopy(pixels, 0, Pixels(), 0, pixels.Length);
        }
    }
}
