/*
 * Writes a recording to an AVI file as a RecordingProcessingTask. ProcessFrame stores the frame
 * source, opens the AviWriter at the path from GetDescription and checks every cell of the stream
 * layout. OnBeforeWork then builds a capture sequence from that source and writer, HasNextFrame
 * and GetCurrentFrameIndex step through it, and OnAfterWork releases the sequence and closes the
 * file. Cleanup disposes whichever of sequence, writer and source are still set, so it also works
 * after ProcessFrame stopped early.
 */
using SharpAvi;
using SharpAvi.Output;
using System;
using System.Linq;

sealed class AviRecorder : RecordingProcessingTask
{
    readonly CodecFactory codecFactory;

    IFrameSource source;

    AviWriter writer;
    IIndexedFrame sequence;
    OptionalGrid streamLayout;
    FourCC codec;
    int quality = 100;

    public AviRecorder(CodecFactory codecFactory)
    {
        this.codecFactory = codecFactory;
    }

    public OptionalGrid GetStreamLayout()
    {
        return streamLayout;
    }

    public void SetStreamLayout(OptionalGrid value)
    {
        streamLayout = value;
    }

    public FourCC GetCodec()
    {
        return codec;
    }

    public void SetCodec(FourCC value)
    {
        codec = value;
    }

    public int GetQuality()
    {
        return quality;
    }

    public void SetQuality(int value)
    {
        // Quality is limited to 1 to 100 inclusive; 100 is the default.
        if (value < 1 || value > 100)
            throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382321016));
        quality = value;
    }

    protected override void ProcessFrame(IFrameSource source)
    {
        this.source = source;
        try
        {
            // If the file cannot be created, the error goes into ErrorMessage and writer stays
            // null, which Cleanup tolerates.
            writer = new AviWriter(GetDescription());
        }
        catch (Exception ex)
        {
            ErrorMessage = string.Format(EncryptedResourceLoader.GetString(382320781), GetDescription(), ex.Message);
            return;
        }

        // The AVI frame rate is a decimal, so the recording's rate is cast to decimal.
        writer.FramesPerSecond = (decimal)this.source.GetRecordingInfo().FramesPerSecond;
        var found = FindUnsupportedStream();
        if (found.HasValue)
        {
            // The layout cell is reported with both coordinates one higher, so the first channel
            // and first resolution appear as 1 and 1.
            ErrorMessage = string.Format(EncryptedResourceLoader.GetString(382320801), found.Value.Width() + 1, found.Value.Height() + 1);
            return;
        }
    }

    FrameSize? FindUnsupportedStream()
    {
        // Width() is used as the channel index and Height() as the resolution index; the first
        // cell that fails the check is returned.
        foreach (FrameSize size in GetStreamLayout())
        {
            if (IsColorStream(size.Width(), size.Height()))
                continue;
            return size;
        }
        return null;
    }

    bool IsColorStream(int channel, int resolution)
    {
        // ElementAtOrDefault gives null past the end, so a channel or resolution index out of
        // range counts as unsupported instead of throwing.
        var entry = source.GetRecordingInfo().GetFrameEntries().ElementAtOrDefault(channel);
        if (entry != null && entry.GetFrameInfo() == SensorType.Color && entry.GetFrameList().ElementAtOrDefault(resolution) != null)
            return true;
        return false;
    }

    IBitmapLoader CreateBitmapLoader()
    {
        var fps = source.GetRecordingInfo().FramesPerSecond;
        var count = source.FrameCount;
        return new AviEncodingJob(fps, count, GetCodec(), GetQuality(), writer);
    }

    protected override void Cleanup()
    {
        if (sequence != null)
        {
            sequence.Dispose();
            sequence = null;
        }
        if (writer != null)
        {
            writer.Close();
            writer = null;
        }
        if (source != null)
        {
            source.Dispose();
            source = null;
        }
    }

    protected override void OnBeforeWork()
    {
        // Relies on source and writer set by ProcessFrame; the loader shares the writer, so each
        // stream it adds goes into the same file.
        sequence = CaptureBuilder.CreateSequence(source, GetStreamLayout(), CreateBitmapLoader(), new AviRecordingSink(writer), codecFactory, GetFrameSource());
    }

    protected override int GetCurrentFrameIndex()
    {
        return sequence.FrameIndex;
    }

    protected override bool HasNextFrame()
    {
        return sequence.MoveNext();
    }

    protected override void OnAfterWork()
    {
        sequence.Release();
        writer.Close();
    }
}
