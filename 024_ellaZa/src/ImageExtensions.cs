using System;
using System.Drawing;
using System.Linq;
using Microsoft.Win32;

/// <summary>Вспомогательные методы и свойства отрисовки.</summary>
internal static class ImageExtensions
{
    /// <summary>
    /// Read by MinSideLenInSizes in ascending order, so the first match is the smallest fitting
    /// size.
    /// </summary>
    private static readonly int[] IconSizes;

    /// <summary>Количество точек в размере.</summary>
    public static int Area(this Size size) => size.Width * size.Height;

    /// <summary>Соотношение размеров.</summary>
    public static double AspectRatio(this Size size) => (double) size.Width / size.Height;

    /// <summary>Размеры ненулевые.</summary>
    public static bool IsNonEmpty(this Size size) => (size.Width > 0) && (size.Height > 0);

    /// <summary>Масштабировать изображение.</summary>
    /// <param name="bitmap">Изображение.</param>
    /// <param name="maxSize">Максимальный размер.</param>
    /// <param name="dispose">
    /// Признак того, что нужно освободить ресурсы <paramref name="bitmap"/>.
    /// </param>
    /// <returns>Новое изображение.</returns>
    public static Bitmap ResizeBitmap(this Bitmap bitmap, int maxSize, bool dispose)
    {
        // The longer side becomes maxSize and the shorter one is scaled by integer division, e.g.
        // 640x480 with maxSize 160 gives 160x120; a square image gets maxSize on both sides.
        var max = Math.Max(bitmap.Width, bitmap.Height);
        var width = maxSize;
        var height = maxSize;
        if (bitmap.Width < bitmap.Height)
            width = bitmap.Width*maxSize/max;
        else if (bitmap.Width > bitmap.Height)
            height = bitmap.Height*maxSize/max;
        // When no scaling is needed the same object is returned and is not disposed even if
        // dispose is true, so callers must not dispose the input separately in that case.
        if ((width == bitmap.Width) && (height == bitmap.Height))
            return bitmap;
        // The copy keeps the source pixel format, except that indexed formats become 32bpp ARGB.
        var scaled = new Bitmap(width, height,
            (bitmap.PixelFormat & System.Drawing.Imaging.PixelFormat.Indexed) != 0
                ? System.Drawing.Imaging.PixelFormat.Format32bppArgb
                : bitmap.PixelFormat);
        using (var graphics = Graphics.FromImage(scaled))
        {
            graphics.InterpolationMode
                = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(bitmap, 0, 0, width, height);
        }
        // The source is released only after drawing, because DrawImage still reads from it.
        if (dispose) bitmap.Dispose();
        return scaled;
    }

    /// <summary>Загрузить иконку.</summary>
    /// <param name="path">Имя ресурса сборки.</param>
    /// <param name="size">Размер.</param>
    /// <returns>
    /// Объект, представляющий иконку заданного размера, если файл содержит несколько размеров.
    /// </returns>
    public static Icon LoadIcon(string path, int size)
    {
        var stream = typeof (ImageExtensions).Assembly.GetManifestResourceStream(path);
        // Picks the smallest listed icon size that is at least the requested one; if none is large
        // enough, FirstOrDefault yields 0.
        var side = MinSideLenInSizes(size);
        return new Icon(stream, new Size(side, side));
    }

    private static int MinSideLenInSizes(int size)
        => IconSizes.FirstOrDefault(s => s >= size);
}
