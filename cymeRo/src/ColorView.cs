using cytaRia.Imaging;

internal sealed class ColorView : SampleBuffer
{
  readonly BitmapFormat _format;
  public ColorView(int maxIndex, BitmapFormat format) : base(maxIndex)
  {
    _format = format;
  }
  public BitmapFormat GetFormat() => _format;
}
