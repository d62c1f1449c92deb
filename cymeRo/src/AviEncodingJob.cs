/*
 * Builds one AVI video stream per call to LoadBitmap and returns a frame writer bound to it. Every
 * stream is added to the shared AviWriter and uses the codec, quality, frame rate and frame count
 * given to the constructor. A codec id picks the encoder: uncompressed, Motion JPEG, or otherwise
 * an MPEG-4 VCM encoder built for that codec id.
 */
using cytaRia.Imaging;
using SharpAvi;
using SharpAvi.Codecs;
using SharpAvi.Output;
using System;

sealed class AviEncodingJob : IBitmapLoader
{
    readonly double framesPerSecond;
    readonly int frameCount;
    readonly FourCC codec;
    readonly int quality;
    readonly AviWriter aviWriter;

    public AviEncodingJob(double framesPerSecond, int frameCount, FourCC codec, int quality, AviWriter aviWriter)
    {
        this.framesPerSecond = framesPerSecond;
        this.frameCount = frameCount;
        this.codec = codec;
        this.quality = quality;
        this.aviWriter = aviWriter;
    }

    public IBitmapSink LoadBitmap(BitmapInfo source, string name)
    {
        // The encoder takes the size of the incoming bitmap, so streams added to the same writer
        // can differ in size.
        var encoder = CreateEncoder(source.Width, source.Height);
        var stream = aviWriter.AddEncodingVideoStream(encoder);
        stream.Name = name;
        stream.Width = source.Width;
        stream.Height = source.Height;
        // The `as` cast passes null when the encoder does not implement IDisposable.
        return new AviVideoFrameWriter(stream, source.Format, encoder as IDisposable);
    }

    IVideoEncoder CreateEncoder(int width, int height)
    {
        if (codec == CodecIds.Uncompressed)
            return new UncompressedVideoEncoder(width, height);
        if (codec == CodecIds.MotionJpeg)
            return new MJpegWpfVideoEncoder(width, height, quality);
        // The factory lambda is handed to the wrapper, which runs it and makes every later encoder
        // call on its own single thread; frameCount and framesPerSecond reach only this encoder.
        return new SingleThreadedVideoEncoderWrapper(() =>
        {
            return new Mpeg4VcmVideoEncoder(width, height, framesPerSecond, frameCount, quality, codec);
        });
    }
}
