/*
 * Forwards the data of a buffered frame source to a rendering pipeline, accepting only unrotated
 * video and optionally disposing the pipeline.
 */
using System;
using cymeRo.Base.VideoSource;
using zalleLixDepthSensorCalibration;

internal sealed class VideoFrameRenderer<T0> : IDepthFrameSink, IFrameSink, IDisposable
    where T0 : class
{
    private readonly ICameraRenderingPipeline<T0>   pipeline;
    /// <summary>
    /// When false, Dispose leaves the pipeline alone.
    /// </summary>
    private readonly bool                           dispose;

    public VideoFrameRenderer(ICameraRenderingPipeline<T0> pipeline, bool dispose = true)
    {
        this.pipeline   = pipeline;
        this.dispose    = dispose;
    }

    public void Dispose()
    {
        if (dispose)
            pipeline.Dispose();
    }

    public void PushFrame( IBufferedFrameSource frame, VideoRotation videoRotation )
    {
        // Any rotation other than None throws.
        if (videoRotation != VideoRotation.None)
            throw new InvalidOperationException();
        var video = frame; 
        // Each item the source delivers is rendered from offset 0 over its whole Length.
        video.Subscribe(x => pipeline.Render(x, 0, x.Length ));
    }
}
