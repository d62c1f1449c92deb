using System;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace cymeRo.Tests.Calibration
{
    public class PatternDetectionTests
    {
        const int Width = 640, Height = 480, Rows = 7, Columns = 12;
        const double Spacing = 48, Radius = 16, Band = 0.2 * Radius, Angle = 5 * Math.PI / 180;

        /// <summary>
        /// Image position of a point of the pattern (in pixels from the centre of the marker in row 3, column 6),
        /// the pattern turned by 5 degrees.
        /// </summary>
        static (double X, double Y) Place(double x, double y) =>
            (320 + (x + 0.5 * Spacing) * Math.Cos(Angle) - y * Math.Sin(Angle), 240 + (x + 0.5 * Spacing) * Math.Sin(Angle) + y * Math.Cos(Angle));

        /// <summary>
        /// The pattern as a camera sees it: dark discs on white, each crossed by two light lines along the grid, lit
        /// from the right and blurred (Bgr24).
        /// </summary>
        static byte[] Frame()
        {
            var grey = new double[Width * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    int dark = 0;
                    for (int s = 0; s < 16; s++)
                    {
                        // Back from the image to the pattern, 4 x 4 samples per pixel.
                        double u = x - 320 - 0.375 + s % 4 * 0.25, v = y - 240 - 0.375 + s / 4 * 0.25;
                        double px = u * Math.Cos(Angle) + v * Math.Sin(Angle) - 0.5 * Spacing, py = -u * Math.Sin(Angle) + v * Math.Cos(Angle);
                        double column = Math.Round(px / Spacing), row = Math.Round(py / Spacing);
                        double dx = px - column * Spacing, dy = py - row * Spacing;
                        if (column >= -6 && column <= 5 && Math.Abs(row) <= 3 && dx * dx + dy * dy <= Radius * Radius && Math.Abs(dx) > Band / 2 && Math.Abs(dy) > Band / 2)
                            dark++;
                    }
                    grey[y * Width + x] = (230 - 200 * dark / 16.0) * (0.4 + 0.6 * x / Width);
                }
            for (int pass = 0; pass < 3; pass++)
            {
                var copy = (double[])grey.Clone();
                for (int y = 1; y < Height - 1; y++)
                    for (int x = 1; x < Width - 1; x++)
                        grey[y * Width + x] = (copy[(y - 1) * Width + x - 1] + copy[(y - 1) * Width + x] + copy[(y - 1) * Width + x + 1] + copy[y * Width + x - 1] + copy[y * Width + x]
                            + copy[y * Width + x + 1] + copy[(y + 1) * Width + x - 1] + copy[(y + 1) * Width + x] + copy[(y + 1) * Width + x + 1]) / 9;
            }
            return grey.SelectMany(value => Enumerable.Repeat((byte)value, 3)).ToArray();
        }

        [Fact]
        public void DetectorFindsEveryMarkerCentre()
        {
            var pixels = Frame();
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                var detector = new EllipseDetector(handle.AddrOfPinnedObject(), Width, Height, Width * 3);
                detector.RunPipeline();

                var grid = detector.Grid().GetGrid();
                Assert.Equal(new[] { Rows, Columns }, new[] { grid.GetLength(0), grid.GetLength(1) });
                Assert.Equal(Rows * Columns, detector.Grid().GetFrameIndex());
                var errors = Enumerable.Range(0, Rows * Columns).Select(i =>
                {
                    var (x, y) = Place((i % Columns - 6) * Spacing, (i / Columns - 3) * Spacing);
                    return Math.Sqrt(Math.Pow(grid[i / Columns, i % Columns].X - x, 2) + Math.Pow(grid[i / Columns, i % Columns].Y - y, 2));
                }).ToArray();
                Assert.All(errors, e => Assert.InRange(e, 0, 0.5));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
