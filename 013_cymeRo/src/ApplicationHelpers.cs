using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// Miscellaneous shared UI utility functions
/// </summary>
internal static class ApplicationHelpers
{
    private static readonly cytaRia.TraceWriter s_pTraceWriter;
    private static readonly int[] s_aLevelSizes;
    private static Lazy<ImageSource> s_pIcon = new Lazy<ImageSource>(() => Icon2ImageSource(System.Drawing.SystemIcons.Shield));

    public static string FormatStatistics(zalleLixMath.StatisticalValue a_pValue,
        int a_nPrecision)
    {
        return string.Format(EncryptedResourceLoader.GetString(382325015), Math.Round(a_pValue.Average, a_nPrecision), Math.Round(a_pValue.Min, a_nPrecision), Math.Round(a_pValue.Max, a_nPrecision), Math.Round(a_pValue.Deviation, a_nPrecision));
    }

    public static int GetLevelSize(int a_nLevel)
    {
        // Levels beyond the table reuse its last size; a negative level throws.
        return s_aLevelSizes[Math.Min(a_nLevel, s_aLevelSizes.Length - 1)];
    }

    public static void DisposeAll(IDisposable[] a_aDisposableArray)
    {
        DisposeAll((IEnumerable<IDisposable>)a_aDisposableArray);
    }

    public static void DisposeAll(IEnumerable<IDisposable> a_aDisposableEnum)
    {
        if (a_aDisposableEnum != null)
        {
            // Null entries are skipped and each failure is only traced, so one failing Dispose
            // does not stop the rest.
            foreach (IDisposable pDisposablePart in a_aDisposableEnum)
            {
                if (pDisposablePart == null)
                    continue;
                try
                {
                    pDisposablePart.Dispose();
                }
                catch (Exception pEx)
                {
                    s_pTraceWriter.Warning(pEx, EncryptedResourceLoader.GetString(382325070), pDisposablePart.GetType());
                }
            }
        }
    }

    public static void DisposeChildren(this FramePlayer a_pPlayer)
    {
        if (a_pPlayer != null)
        {
            // The player is disposed before its tracks are read, so GetTracks must still work on a
            // disposed player.
            a_pPlayer.Dispose();
            var aTracks = a_pPlayer.GetTracks();
            DisposeAll(aTracks.Select(a_pTrack => a_pTrack.GetFrameSink()).OfType<IDisposable>());
        }
    }

    public static void ThrowInnerApplicationException(AggregateException a_pException)
    {
        // Rethrows only the first ApplicationException; if there is none, nothing is thrown and
        // the caller continues.
        ApplicationException pThrowableException = a_pException.InnerExceptions.OfType<ApplicationException>().FirstOrDefault();
        if (pThrowableException != null)
            throw pThrowableException;
    }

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
