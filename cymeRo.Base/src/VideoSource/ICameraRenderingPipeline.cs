/*
 * Declares a disposable renderer that draws a slice of raw frame bytes into a destination,
 * optionally subtracting background and reporting its area.
 */
using System;

namespace cymeRo.Base.VideoSource
{
	public interface ICameraRenderingPipeline<TDestination> : IDisposable where TDestination : class
	{
		TDestination Destination { get; }
		bool IsDisposed { get; }
		bool RenderWithBackgroundSubtraction { get; set; }
		void Render(byte[] frameData, int offset, int length);
		void Render(byte[] frameData, int offset, int length, out double? backgroundArea);
	}
}
