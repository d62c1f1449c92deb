/*
 * Accumulates frame bytes in a LuminanceCalculator and returns the calculator's result on demand.
 * Bytes arrive either through Feed or from a provider subscribed through SetImage.
 */
using cytaRia.Imaging;
using cymeRo;

internal sealed class LuminanceAnalyzer : ILuminanceSource
{
	private LuminanceCalculator calculator;

	public LuminanceAnalyzer(int width, int height, int bitsPerPixel, int sensorDataBytesPerRow, BitmapFormat format)
	{
		// The per-pixel byte count is derived from format, while bitsPerPixel is passed
		// separately.
		this.calculator = new LuminanceCalculator(width, height, bitsPerPixel, sensorDataBytesPerRow, format, format.BytesPerPixel());
	}

	public void SetImage(IBitmapInfoProvider astraStream)
	{
		astraStream.Subscribe(new System.Action<byte[]>(this.OnFrameReceived));
	}

	public void Feed(byte[] frameData)
	{
		this.calculator.Add(frameData);
	}

	public LuminanceData GetLuminance()
	{
		return this.calculator.GetResult();
	}

	private void OnFrameReceived(byte[] old_ColorBuffer)
	{
		this.calculator.Add(old_ColorBuffer);
	}
}
