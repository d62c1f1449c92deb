/*
 * Loads a buffered frame source into an image source and submits the resulting image to a bitmap
 * sink, rejecting frames that need rotation.
 */
using zalleLixDepthSensorCalibration;
using cymeRo;
using cymeRo.Core;
using System;

internal sealed class FrameRotationHandler : IDepthFrameSink, IFrameSink
{
	private readonly IBitmapSink bitmapSink;

	private readonly IImageSource imageSource;

	public FrameRotationHandler(IBitmapSink file, IImageSource videoFrameSource)
	{
		this.bitmapSink = file;
		this.imageSource = videoFrameSource;
	}

	public void PushFrame(IBufferedFrameSource compressor, VideoRotation rotation)
	{
		// Any rotation other than None throws before the image source is touched.
		if (rotation != VideoRotation.None)
		{
			throw new InvalidOperationException();
		}
		this.imageSource.SetBuffer(compressor);
		this.bitmapSink.Submit(this.imageSource.GetImage());
	}
}
