using System;
using cytaRia.Imaging;

internal sealed class BayerFrameConverter : IImageSource
{
	private readonly Int32 bufferLength;
	private readonly Int32 width;
	private readonly Int32 height;
	private readonly BitmapInfoSource image;
	private readonly Action<Byte[], Byte[]> convert;

	/// <summary>
	/// Create new instance of converter.
	/// </summary>
	/// <param name="source">Video source providing the frame dimensions.</param>
	/// <param name="format">Bayer pattern of input frames.</param>
	public BayerFrameConverter(IVideoSource2 source, BayerPattern format)
	{
		this.bufferLength = source.GetFrameCount();
		this.width = source.GetWidth();
		this.height = source.GetHeight();
		this.image = new BitmapInfoSource(this.width, this.height, BitmapFormat.Bgr32);
		switch (format)
		{
			case BayerPattern.Rggb:
				this.convert = this.Rggb;
				break;
			case BayerPattern.Grbg:
				this.convert = (a, c) => ImageConverters.BayerGrbgToBgr(a, this.width, this.height, c, GetFormat().BytesPerPixel());
				break;
			default:
				throw new NotSupportedException(String.Format(EncryptedResourceLoader.GetString(382290406), format));
		}
	}

	/// <summary>
	/// Create new buffer for an input frame.
	/// </summary>
	/// <returns>Frame buffer.</returns>
	public IFrameBuffer GetBuffer()
	{
		return new SyncByteBuffer(bufferLength);
	}

	public BitmapFormat GetFormat() => this.image.GetBitmapInfo().Format;

	public IBitmapInfoProvider GetImage() => this.image;

	/// <summary>
	/// Convert input data to rendering format.
	/// </summary>
	/// <param name="buffer">Input frame buffer.</param>
	public void SetBuffer(IFrameBuffer buffer)
	{
		var source = buffer.GetBytes();
		try
		{
			var target = this.image.GetBytes();
			try
			{
				this.convert(source, target);
			}
			finally
			{
				this.image.Reset();
			}
		}
		finally
		{
			buffer.Reset();
		}
	}

	private void Rggb(Byte[] source, Byte[] target)
	{
		ImageConverters.BayerRggbToBgr(source, width, height, target, GetFormat().BytesPerPixel());
	}
}
