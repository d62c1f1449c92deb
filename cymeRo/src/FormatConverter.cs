/*
 * Converts incoming bitmaps to the fixed output format (BitmapFormat)26, sized from the
 * undistorter's calibration result, by running CameraUndistorter.RenderUndistorted from the
 * input's pixels into the output's pixels. ProcessBitmap first rejects input whose bitmap info
 * differs from the output's. It then chains callbacks so that each pixel delivery from the input
 * leads to a copy into the output buffer. The same output provider is returned on every call.
 */
using cytaRia.Imaging;
using System;
using System.Runtime.InteropServices;

internal sealed class FormatConverter : IBitmapProcessor
{
    private const BitmapFormat OutputFormat = (BitmapFormat)26;

    private readonly CameraUndistorter undistorter;
    private readonly IBitmapInfoProvider output;

    public FormatConverter(CameraUndistorter undistorter)
    {
        this.undistorter = undistorter;
        // The output description is built once here, so its width and height are the calibration
        // result's values at construction time.
        output = new BitmapInfoSource(undistorter.CalibrationResult.Width(), undistorter.CalibrationResult.Height(), OutputFormat);
    }

    public BitmapFormat GetBitmapFormat()
    {
        return OutputFormat;
    }

    public IBitmapInfoProvider ProcessBitmap(IBitmapInfoProvider input)
    {
        // Bitmap infos are compared with !=, and any mismatch raises ArgumentOutOfRangeException
        // before anything is subscribed.
        if (input.GetBitmapInfo() != output.GetBitmapInfo())
        {
            throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382306625), EncryptedResourceLoader.GetString(382306646));
        }
        // A callback is registered on the input; when it receives source pixels, it registers a
        // second callback on the output that receives the target array and performs the copy.
        input.Subscribe(sourcePixels => output.Subscribe(targetPixels => CopyPixels(input, sourcePixels, targetPixels)));
        return output;
    }

    private void CopyPixels(IBitmapInfoProvider input, byte[] sourcePixels, byte[] targetPixels)
    {
        // Both arrays are pinned so the addresses given to RenderUndistorted stay fixed; the handles are freed
        // even if it throws.
        GCHandle source = GCHandle.Alloc(sourcePixels, GCHandleType.Pinned);
        GCHandle target = GCHandle.Alloc(targetPixels, GCHandleType.Pinned);
        try
        {
            // Each side passes the stride from its own provider's bitmap info.
            undistorter.RenderUndistorted(source.AddrOfPinnedObject(), input.GetBitmapInfo().Stride, target.AddrOfPinnedObject(), output.GetBitmapInfo().Stride);
        }
        finally
        {
            source.Free();
            target.Free();
        }
    }
}
