using System;
using System.IO;
using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;

sealed class RotatingFrameSource : IBitmapSource {
	readonly IBitmapSource inner;
	readonly Rotator rotator;
	readonly ImageSource rotatedFrameCopy;
	RotatingFrameSource(IBitmapSource inner, Rotator rot) {
		this.inner = inner;
		rotator = rot;
		rotatedFrameCopy = new ImageSource(rot.DstWidth, rot.DstHeight, inner.GetPixelDataFormat());
	}
	/// <summary>
	/// Returns the source unchanged when it is null or no rotation is needed, so callers can always
	/// wrap.
	/// </summary>
	public static IBitmapSource Wrap(IBitmapSource inner, VideoRotation rot, int dstWidth, int dstHeight) {
		if (inner == null || rot == VideoRotation.None) return inner;
		var rotator = new Rotator(rot, dstWidth, dstHeight);
		return new RotatingFrameSource(inner, rotator);
	}
	public BitmapFormat GetPixelDataFormat() => rotatedFrameCopy.GetBitmapInfo().Format;
	public IBitmapFrame GetBitmapFrame() => rotatedFrameCopy;
	public IBufferFrame GetBufferFrame() => inner.GetBufferFrame();
	/// <summary>
	/// The inner buffer is set first, then rotated into the copy; the copy is locked by GetBuffer
	/// and the finally releases it even when rotation throws.
	/// </summary>
	public void SetBuffer(IBufferFrame frame) {
		inner.SetBuffer(frame);
		var dst = rotatedFrameCopy.GetBuffer();
		try {
			inner.GetBitmapFrame().UseBuffer(src => rotator.RotateTo(src, 0, GetPixelDataFormat().BytesPerPixel(), dst, 0));
		} finally {
			rotatedFrameCopy.Unlock();
		}
	}
}
