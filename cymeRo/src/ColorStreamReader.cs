/*
 * Reads decoded frames from the color stream of a recording. The constructor finds the color
 * stream's index and builds one DeviceSource decoder per frame entry of that stream. Each decoder
 * gets its own private sink that copies decoded bytes into a caller-supplied array. ReadFrame
 * lends the caller's array to the sink, gives the decoder the source's current frame data, then
 * returns the array, which may have been replaced, together with its bitmap info. When the
 * recording has no color stream, no decoders exist and any indexed call throws.
 */
using System;
using cytaRia.Imaging;

internal sealed class ColorStreamReader
{
    /// <summary>
    /// Holds the destination array and the bitmap info of the last submitted frame for one decoder.
    /// </summary>
    private sealed class FrameBufferSink : IBitmapSink, IFrameSink
    {
        private byte[] buffer;

        private BitmapInfo bufferInfo;

        public byte[] GetBuffer()
        {
            return this.buffer;
        }

        public void SetBuffer(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public BitmapInfo GetBufferInfo()
        {
            return this.bufferInfo;
        }

        private void SetBufferInfo(BitmapInfo info)
        {
            this.bufferInfo = info;
        }

        public void Submit(IBitmapInfoProvider provider)
        {
            // A new array is allocated only when the current one is null or shorter than
            // ImageSizeInBytes; an equal or larger array is reused as it is.
            if (this.GetBuffer() == null || this.GetBuffer().Length < provider.GetBitmapInfo().ImageSizeInBytes)
            {
                this.SetBuffer(new byte[provider.GetBitmapInfo().ImageSizeInBytes]);
            }
            // CopyFrame is subscribed before the info is stored, so later frames land in the array
            // sized above.
            provider.Subscribe(new Action<byte[]>(this.CopyFrame));
            this.SetBufferInfo(provider.GetBitmapInfo());
        }

        private void CopyFrame(byte[] data)
        {
            // Copies data.Length bytes to offset 0, relying on Submit having made the array at
            // least ImageSizeInBytes long.
            Buffer.BlockCopy(data, 0, this.GetBuffer(), 0, data.Length);
        }
    }

    private readonly IFrameSource frameSource;

    private readonly DeviceSource[] decoders;

    private readonly int colorIndex;

    private readonly int streamCount;

    public int GetColorIndex()
    {
        return this.colorIndex;
    }

    public int GetStreamCount()
    {
        return this.streamCount;
    }

    public ColorStreamReader(IFrameSource frameSource, IConverterFactory converterFactory)
    {
        this.frameSource = frameSource;
        this.colorIndex = FrameExtensions.FindStreamIndex(frameSource.GetRecordingInfo(), SensorType.Color);
        // A negative index means the recording has no color stream, so the reader is left with
        // zero streams.
        if (this.GetColorIndex() < 0)
        {
            this.streamCount = 0;
            this.decoders = new DeviceSource[0];
            return;
        }
        IFrameSourceInfo sourceInfo = frameSource.GetRecordingInfo().GetFrameEntries()[this.GetColorIndex()];
        IChildrenProvider childrenProvider = frameSource.GetFrameReader().GetFrameList()[this.GetColorIndex()];
        // The stream count is the number of frame entries under the color index, and one decoder
        // is built for each.
        this.streamCount = sourceInfo.GetFrameList().Count;
        CodecFactory codecFactory = new CodecFactory(converterFactory);
        this.decoders = new DeviceSource[this.GetStreamCount()];
        for (int i = 0; i < this.decoders.Length; i++)
        {
            ISensorCodeProvider codeProvider = sourceInfo.GetFrameList()[i];
            IRawDataProvider rawDataProvider = childrenProvider.GetChildren()[i];
            DeviceSource decoder = codecFactory.Create(this.GetColorIndex(), i, codeProvider, rawDataProvider, false) as DeviceSource;
            decoder.SetActiveSink(new ColorStreamReader.FrameBufferSink());
            // Decoders are set to keep the background rather than hide it.
            decoder.HideBackground = false;
            this.decoders[i] = decoder;
        }
    }

    public int GetStreamHeight(int index)
    {
        return this.decoders[index].GetSettingsWidth();
    }

    public int GetStreamWidth(int index)
    {
        return this.decoders[index].GetSettingsHeight();
    }

    public BitmapFormat GetStreamFormat(int index)
    {
        return this.decoders[index].GetBitmapFormat();
    }

    public BitmapInfo ReadFrame(int index, ref byte[] buffer)
    {
        DeviceSource decoder = this.decoders[index];
        ColorStreamReader.FrameBufferSink sink = decoder.GetActiveSink() as ColorStreamReader.FrameBufferSink;
        // The caller's array is lent to the sink first so it can be reused. It is read back after
        // data is supplied because the sink may have swapped in a larger array, which is why the
        // parameter is ref.
        sink.SetBuffer(buffer);
        decoder.SetDataReader(this.frameSource.GetFrameData());
        buffer = sink.GetBuffer();
        return sink.GetBufferInfo();
    }
}
