// Stand-in: replaces DepthImageMatcher of the maker's zalleLixDepthSensorCalibration library, which no part holds. Written from its callers.
using System;
using zalleLixMath;

namespace zalleLixDepthSensorCalibration
{
    public static class DepthImageMatcher
    {
        /// <summary>
        /// The whole-pixel shift (dx, dy), within ±<paramref name="maxOffset"/>, for which
        /// <paramref name="image"/>(x, y) best matches <paramref name="reference"/>(x + dx, y + dy):
        /// the smallest mean absolute depth difference over pixels where both hold depth (non-zero).
        /// Every second pixel in each direction is compared. Shifts that overlap fewer than a quarter
        /// of the image's depth pixels are not taken.
        /// </summary>
        public static Point2d MatchByOffset(short[] image, short[] reference, int width, int height, Point2d maxOffset)
        {
            var valid = 0;
            for (var y = 0; y < height; y += 2)
                for (var x = 0; x < width; x += 2)
                    if (image[y * width + x] != 0)
                        valid++;

            var best = new Point2d();
            var bestCost = double.MaxValue;
            for (var dy = -maxOffset.Y; dy <= maxOffset.Y; dy++)
                for (var dx = -maxOffset.X; dx <= maxOffset.X; dx++)
                {
                    long sum = 0;
                    var count = 0;
                    for (var y = Math.Max(0, -dy); y < Math.Min(height, height - dy); y += 2)
                        for (var x = Math.Max(0, -dx); x < Math.Min(width, width - dx); x += 2)
                        {
                            var a = image[y * width + x];
                            var b = reference[(y + dy) * width + x + dx];
                            if (a == 0 || b == 0)
                                continue;
                            sum += Math.Abs(a - b);
                            count++;
                        }
                    if (count == 0 || count < valid / 4)
                        continue;
                    var cost = (double)sum / count;
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        best = new Point2d(dx, dy);
                    }
                }
            return best;
        }
    }
}
