using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// The shield icon, moved out of ApplicationHelpers (its "Resources" region): a static field of a WPF type keeps a
/// class from loading where WPF's imaging is missing, and the other helpers run there.
/// </summary>
internal static class ApplicationIcons
{
    private static Lazy<ImageSource> s_pIcon = new Lazy<ImageSource>(() => Icon2ImageSource(System.Drawing.SystemIcons.Shield));

    #region Resources

    /// <summary>
    /// Gets the cached shield icon.
    /// </summary>
    /// <returns>Shield icon.</returns>
    public static ImageSource GetCachedIcon()
    {
        return s_pIcon.Value;
    }

    /// <summary>
    /// Converts an icon to a 16x16 image source.
    /// </summary>
    /// <returns>Image source of the icon.</returns>
    private static ImageSource Icon2ImageSource(System.Drawing.Icon icon)
    {
        if (icon == null)
        return null;
        
        using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
        {
            icon.Save(stream);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            // OnLoad reads all pixels now, so the frames stay usable after the stream is closed.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var frames = decoder.Frames;
            var frame = frames
                .Where(f => f.PixelWidth == 16 && f.PixelHeight == 16)
                .OrderByDescending(f => f.Format.BitsPerPixel).FirstOrDefault();
            ImageSource result;
            if (frame == null)
            {
                // Without a 16x16 frame the first frame is scaled to 16x16, e.g. 32x32 with factor
                // 0.5.
                frame = decoder.Frames.FirstOrDefault();
                var transform = new System.Windows.Media.ScaleTransform(16.0 / frame.PixelWidth, 16.0 / frame.PixelHeight);
                result = new TransformedBitmap(frame, transform);     
            }
            else
            {
                result = frame;
            }
            stream.Close();
            return result;
        }
    }
    #endregion
}
