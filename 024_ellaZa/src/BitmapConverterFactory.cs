/*
 * Supplies a JpegFrameDecoder built for the requested bitmap format.
 */
using cytaRia.Imaging;

sealed class BitmapConverterFactory : IConverterFactory {
	public IBitmapConverter CreateConverter(BitmapFormat a) => new JpegFrameDecoder(a);
}
