/// <summary>
/// Runs the converter's Transform on submitted data in place when transform is true; otherwise
/// leaves the data untouched.
/// </summary>
internal sealed class RawBlockWriter : IBufferSink
{
	private readonly IImageDataHolder converter;

	public RawBlockWriter(IImageDataHolder converter)
	{
		this.converter = converter;
	}

	public void Submit(byte[] data, bool transform)
	{
		if (transform)
		{
			converter.Transform(data, data.Length, data);
		}
	}
}
