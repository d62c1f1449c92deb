// Written for the VideoPanel control (no file of the first commit declares it): where its screens stand.
using System;
using System.Windows;

namespace zensaNix.VideoPanel
{
    /// <summary>
    /// Screens stand in rows of screensInRow cells of equal size, filled left to right and top to
    /// bottom.
    /// </summary>
    internal static class VideoPanelLayout
    {
        public static Rect GetScreenBounds(int index, int count, int screensInRow, Size size)
        {
            int columns = Math.Max(1, Math.Min(screensInRow, count));
            int rows = Math.Max(1, (count + columns - 1) / columns);
            double width = size.Width / columns;
            double height = size.Height / rows;
            return new Rect((index % columns) * width, (index / columns) * height, width, height);
        }

        /// <summary>
        /// -1 where no screen stands.
        /// </summary>
        public static int GetScreenIndex(Point position, int count, int screensInRow, Size size)
        {
            for (int i = 0; i < count; i++)
            {
                if (GetScreenBounds(i, count, screensInRow, size).Contains(position))
                    return i;
            }
            return -1;
        }
    }
}
