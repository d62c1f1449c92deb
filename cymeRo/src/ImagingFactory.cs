using cytaRia.Imaging;

/// <summary>
/// Factory that returns a new BitmapConverter for each requested format.
/// </summary>
sealed class ImagingFactory : IConverterFactory
{
    public IFrameConverter CreateConverter(BitmapFormat format)
    {
        return new BitmapConverter(format);
    }
}
