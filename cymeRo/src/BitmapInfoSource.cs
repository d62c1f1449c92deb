/*
 * Pairs a bitmap description with a byte buffer sized to hold exactly one image of that width,
 * height and format.
 */
using cytaRia.Imaging;

internal sealed class BitmapInfoSource : SyncByteBuffer, IBitmapInfoProvider, IFrameBuffer
{
	private readonly BitmapInfo bitmapInfo;

	/// <summary>
	/// The info is built twice because the base constructor needs the size before fields are set;
	/// both calls give equal values.
	/// </summary>
	public BitmapInfoSource(int width, int height, BitmapFormat format) : base(new byte[CreateBitmapInfo(width, height, format).ImageSizeInBytes])
	{
		bitmapInfo = CreateBitmapInfo(width, height, format);
	}

	private static BitmapInfo CreateBitmapInfo(int a, int c, BitmapFormat d)
	{
		BitmapInfo result = default(BitmapInfo);
		result.Width = a;
		result.Height = c;
		result.Format = d;
		return result;
	}

	public BitmapInfo GetBitmapInfo()
	{
		return bitmapInfo;
	}
}
