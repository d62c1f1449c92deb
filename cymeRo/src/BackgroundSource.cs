/*
 * Wraps a fixed background buffer pair and its pixel format, and restores background marks from
 * the primary buffer into each destination frame passed through ProcessBackground.
 */
using cytaRia.Imaging;

sealed class BackgroundSource : IBackgroundProcessor
{
 readonly PixelBufferPair background;

 readonly BitmapFormat format;
 public BackgroundSource(PixelBufferPair background, BitmapFormat format)
 {
  this.background = background;
  this.format     = format;
 }

 public PixelBufferPair Background => background;

 public BitmapFormat GetFormat() => format;

 public void ProcessBackground(byte[] source, byte[] destination)
 {
  // The pixel count is the primary buffer length divided by bytes per pixel; for example, 1228800
  // bytes at 4 bytes per pixel gives 307200 pixels.
  BackgroundMarks.Restore(source, destination, background.primary, background.primary.Length / format.BytesPerPixel(), format.BytesPerPixel());
 }
}
