using zalleLixDepthSensorCalibration;
using cytaRia.Imaging;

sealed class RotatingFrameSource : IImageSource {
	readonly IImageSource inner;
	readonly Rotator rotator;
	readonly BitmapInfoSource rotatedFrameCopy;
	RotatingFrameSource(IImageSource inner, Rotator rot) {
		this.inner = inner;
		rotator = rot;
		rotatedFrameCopy = new BitmapInfoSource(rot.DstWidth, rot.DstHeight, inner.GetFormat());
	}
	/// <summary>
	/// Returns the source unchanged when it is null or no rotation is needed, so callers can always
	/// wrap.
	/// </summary>
	public static IImageSource Wrap(IImageSource inner, VideoRotation rot, int dstWidth, int dstHeight) {
		if (inner == null || rot == VideoRotation.None) return inner;
		var rotator = new Rotator(rot, dstWidth, dstHeight);
		return new RotatingFrameSource(inner, rotator);
	}
	public BitmapFormat GetFormat() => rotatedFrameCopy.GetBitmapInfo().Format;
	public IBitmapInfoProvider GetImage() => rotatedFrameCopy;
	public IFrameBuffer GetBuffer() => inner.GetBuffer();
	/// <summary>
	/// The inner buffer is set first, then rotated into the copy; the copy is locked by GetBuffer
	/// and the finally releases it even when rotation throws.
	/// </summary>
	public void SetBuffer(IFrameBuffer frame) {
		inner.SetBuffer(frame);
		var dst = rotatedFrameCopy.GetBytes();
		try {
			inner.GetImage().Subscribe(src => rotator.RotateTo(src, 0, GetFormat().BytesPerPixel(), dst, 0));
		} finally {
			rotatedFrameCopy.Reset();
		}
	}
}
