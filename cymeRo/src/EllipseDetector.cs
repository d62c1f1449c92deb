/*
 * Finds ellipse-shaped blobs arranged in a lattice in a 24-bit frame and returns their centers as
 * a grid indexed by row and column. The constructor copies the caller's pixels. RunPipeline then
 * runs a fixed chain of steps, each reading what the previous one left in the shared buffers filt
 * (grey levels) and segs (per-pixel labels) or in the segments, ellipses and candidates lists. The
 * chain converts to grey, applies a median filter, equalizes and stretches, thresholds locally,
 * labels components, filters and merges them by size, fits ellipses from moments, takes two angles
 * per ellipse from a directional histogram, indexes the grid by flood fill, checks angles and
 * refines centers twice. Grid() exposes the result, and the render methods draw intermediate state
 * into a caller buffer of the same size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using zalleLixMath;

sealed partial class EllipseDetector
{
    /// <summary>
    /// Packed copy of the frame with three bytes per pixel and w*3 bytes per row; only
    /// ConvertToGrayscale reads it.
    /// </summary>
    readonly byte[] rgb;
    readonly int w, h;
    /// <summary>
    /// One grey byte per pixel, row-major. Each filter step rewrites it in place, and the candidate
    /// search, both center refinements and the debug overlay read its final values.
    /// </summary>
    readonly byte[] filt;
    /// <summary>
    /// Per-pixel labels. Threshold writes -1 for pixels darker than the local threshold and 0
    /// otherwise. LabelComponents turns the -1 pixels into positive labels, and MergeNearbySegments
    /// rewrites the labels of absorbed segments.
    /// </summary>
    readonly int[] segs;
    /// <summary>
    /// Set by BuildGrid and null until RunPipeline reaches that step; DrawGrid and DrawCells check
    /// for null.
    /// </summary>
    LookupGrid grid;
    /// <summary>
    /// Size bounds in pixels, derived from the frame size in the constructor. They limit segment
    /// pixel counts and extents and ellipse diameters, and they set the merge search radius.
    /// </summary>
    int minSize;
    int maxSize;
    /// <summary>
    /// Statistics for each component still in play. Removing an entry leaves its pixels labeled in
    /// segs.
    /// </summary>
    readonly List<LabelStatistics> segments = new List<LabelStatistics>();
    /// <summary>
    /// One moment fit per surviving segment, carrying that segment's label; FilterEllipses thins
    /// the list.
    /// </summary>
    readonly List<EllipseModel> ellipses = new List<EllipseModel>();
    /// <summary>
    /// Ellipses whose two angles could be fitted; the grid steps add row and column indices and
    /// rejection flags to them.
    /// </summary>
    readonly List<EllipseCandidate> candidates = new List<EllipseCandidate>();
    /// <summary>
    /// Vector lengths, weights, totals and determinants at or below this value are treated as zero.
    /// </summary>
    public double Epsilon = 1e-6;
    /// <summary>
    /// Tuning defaults, read only when the matching step runs. A medianRadius of 1 gives a 3x3
    /// median window, and sensitivity is the k of the local threshold formula.
    /// </summary>
    int medianRadius = 1;
    double sensitivity = 0.1;
    /// <summary>
    /// Converts the square root of a variance into a radius; see AxisLength.
    /// </summary>
    double radiusScale = 1.9;
    double aspectRatioLimit = 4;
    double areaTolerance = 4;
    double minCurvature = 0.1;
    double angleTolerance = 15;

    /// <summary>
    /// Allocates all per-pixel buffers and copies the frame right away, so dataPtr only has to be
    /// valid during this call. The frame must be 24-bit, with rows stride bytes apart.
    /// </summary>
    public EllipseDetector(IntPtr dataPtr, int w, int h, int stride) {
        this.w = w;
        this.h = h;
        rgb = new byte[this.h * this.w * 3];

        CopyPixels(rgb, dataPtr, this.w, this.h, stride);

        filt = new byte[this.h * this.w];
        segs = new int[this.h * this.w];

        // Example for 640x480 with the default cell sizes 7 and 12: min(640/12, 480/7)/2 = min(53,
        // 68)/2 = 26, so MinSize becomes 6 and MaxSize 104.
        var cellSize = Math.Min(this.w / CellSizeMax(), this.h / CellSizeMin()) / 2;
        SetMinSize(cellSize / 4);
        SetMaxSize(cellSize * 4);
    }

    /// <summary>
    /// Static and shared by every detector. The setters affect later constructors and every later
    /// Threshold call, since Threshold derives its window radius from cellSizeMax.
    /// </summary>
    static int cellSizeMin = 7, cellSizeMax = 12;
    /// <summary>
    /// NaN coordinates mark grid cells with no candidate; IsValidPoint tests for them.
    /// </summary>
    public static readonly Vector2d MissingPoint = new Vector2d(double.NaN);
    /// <summary>
    /// Row and column offsets. (0,0) comes first so NeighborAngle also considers the candidate
    /// itself, which, at distance zero, wins whenever its own angle is defined.
    /// </summary>
    static readonly Tuple<int, int>[] NeighbourOffsets = new Tuple<int, int>[]
    {
        Tuple.Create(0, 0),
        Tuple.Create(1, 0),
        Tuple.Create(-1, 0),
        Tuple.Create(0, 1),
        Tuple.Create(0, -1)
    };
    public static int CellSizeMin() => cellSizeMin;
    public static void SetCellSizeMin(int v) => cellSizeMin = v;
    public static int CellSizeMax() => cellSizeMax;
    public static void SetCellSizeMax(int v) => cellSizeMax = v;
    public static bool IsValidPoint(Vector2d point) => !double.IsNaN(point.X) && !double.IsNaN(point.Y);

    /// <summary>
    /// Lazy query. Each enumeration re-reads the current Row, Column and Rejected fields, so it
    /// reflects any indexing or rejection done earlier.
    /// </summary>
    IEnumerable<EllipseCandidate> ValidCandidates() => candidates.Where(e => e.IsValid());
    /// <summary>
    /// Linear search that returns the first valid candidate at that grid position, or null.
    /// Rejected or unindexed candidates never match.
    /// </summary>
    EllipseCandidate FindCandidate(int row, int column) => ValidCandidates().FirstOrDefault(e => e.Row == row && e.Column == column);

    public int Width() => w;
    public int Height() => h;

    /// <summary>
    /// The order is required. Large segments are removed before merging, so blobs already dropped
    /// are never merged into others. Small ones are removed only after merging, so fragments that
    /// join are judged as one segment. SmoothAngles follows each center refinement because the
    /// angles it sets are the directions between neighbouring centers.
    /// </summary>
    public void RunPipeline() {
        var stopwatch = Stopwatch.StartNew();
        ConvertToGrayscale();
        LogStep(stopwatch, 0);
        MedianFilter();
        LogStep(stopwatch, 1);
        Normal();
        LogStep(stopwatch, 2);
        Stretch();
        LogStep(stopwatch, 3);
        Threshold();
        LogStep(stopwatch, 4);
        LabelComponents();
        LogStep(stopwatch, 5);
        RemoveLargeSegments();
        MergeNearbySegments();
        LogStep(stopwatch, 6);
        RemoveSmallSegments();
        RemoveLargeSegments();
        LogStep(stopwatch, 7);
        FitEllipses();
        LogStep(stopwatch, 8);
        FilterEllipses();
        LogStep(stopwatch, 9);
        FindCandidates();
        LogStep(stopwatch, 10);
        AssignGridIndices();
        LogStep(stopwatch, 11);
        RejectInconsistentAngles();
        LogStep(stopwatch, 12);
        SmoothAngles();
        LogStep(stopwatch, 13);
        RefineCenters();
        LogStep(stopwatch, 14);
        SmoothAngles();
        LogStep(stopwatch, 15);
        RefineCentersByFit();
        LogStep(stopwatch, 16);
        SmoothAngles();
        LogStep(stopwatch, 17);
        BuildGrid();
        LogStep(stopwatch, 18);
    }

    /// <summary>
    /// Logs the step number and elapsed milliseconds through a format string loaded from resources.
    /// It then restarts the stopwatch so each entry times only its own step.
    /// </summary>
    static void LogStep(Stopwatch stopwatch, int step) {
        Trace.WriteLine(string.Format(EncryptedResourceLoader.GetString(382310520), step, stopwatch.ElapsedMilliseconds));
        stopwatch.Restart();
    }

    public LookupGrid Grid() => grid;

    void SetLookupGrid(LookupGrid value) => grid = value;

    /// <summary>
    /// Draws the valid candidates' axes and the grid lines straight into the caller's memory, since
    /// a Bitmap built over a scan0 pointer draws into that buffer. The size must match the
    /// constructor's frame, and the layout must be 24-bit with the given stride.
    /// </summary>
    public void RenderOverlay(IntPtr dataPtr, int width, int height, int stride) {
        if (dataPtr == IntPtr.Zero)
            throw new ArgumentNullException(EncryptedResourceLoader.GetString(382311302));
        if (width != Width())
            throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382311323));
        if (height != Height())
            throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382311312));

        using (var bitmap = new Bitmap(width, height, stride, PixelFormat.Format24bppRgb, dataPtr))
        using (var g = Graphics.FromImage(bitmap)) {
            DrawCandidates(g, false);
            DrawGrid(g);
        }
    }

    /// <summary>
    /// Debug variant. It overwrites the frame with the filtered grey image, then draws the fitted
    /// ellipses, every candidate including rejected or unindexed ones, the grid and the cell
    /// rectangles. The argument checks still throw, but the buffer is left untouched and false is
    /// returned when nothing has been computed, as before RunPipeline runs.
    /// </summary>
    public bool TryRenderOverlay(IntPtr dataPtr, int width, int height, int stride) {
        if (dataPtr == IntPtr.Zero)
            throw new ArgumentNullException(EncryptedResourceLoader.GetString(382311333));
        if (width != Width())
            throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382311354));
        if (height != Height())
            throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382311375));

        if (segments.Count == 0 && ellipses.Count == 0 && candidates.Count == 0)
            return false;

        using (var bitmap = new Bitmap(width, height, stride, PixelFormat.Format24bppRgb, dataPtr)) {
            DrawFilteredImage(bitmap);
            using (var g = Graphics.FromImage(bitmap)) {
                DrawEllipses(g);
                DrawCandidates(g, true);
                DrawGrid(g);
                DrawCells(g);
            }
        }
        return true;
    }

    /// <summary>
    /// Draws each candidate as two lines crossing at its center, one per angle, reaching Radius1 or
    /// Radius2 to both sides. Green marks valid candidates; orange-red marks the rest, which only
    /// appear when includeRejected is true.
    /// </summary>
    void DrawCandidates(Graphics g, bool includeRejected) {
        using (var validPen = new Pen(Color.LawnGreen, 3f))
        using (var rejectedPen = new Pen(Color.OrangeRed, 3f)) {
            foreach (var c in candidates) {
                if (!includeRejected && !c.IsValid())
                    continue;

                var pen = c.IsValid() ? validPen : rejectedPen;

                var angle1 = c.Angle1 * Math.PI / 180;
                var dx = Math.Cos(angle1) * c.Radius1;
                var dy = Math.Sin(angle1) * c.Radius1;
                g.DrawLine(pen, (float)(c.CenterX - dx), (float)(c.CenterY - dy), (float)(c.CenterX + dx), (float)(c.CenterY + dy));

                var angle2 = c.Angle2 * Math.PI / 180;
                dx = Math.Cos(angle2) * c.Radius2;
                dy = Math.Sin(angle2) * c.Radius2;
                g.DrawLine(pen, (float)(c.CenterX - dx), (float)(c.CenterY - dy), (float)(c.CenterX + dx), (float)(c.CenterY + dy));
            }
        }
    }

    /// <summary>
    /// Marks each fit with an 8-pixel X at its center. In a frame rotated to axis A, it then draws
    /// the two radii along the local x and y axes, and the outline.
    /// </summary>
    void DrawEllipses(Graphics g) {
        using (var pen = new Pen(Color.Yellow, 2f)) {
            foreach (var e in ellipses) {
                // A NaN direction would make the rotation undefined, so such fits are skipped.
                if (double.IsNaN(e.DirectionAX) || double.IsNaN(e.DirectionAY))
                    continue;

                g.DrawLine(pen, (float)e.CenterX - 4f, (float)e.CenterY - 4f, (float)e.CenterX + 4f, (float)e.CenterY + 4f);
                g.DrawLine(pen, (float)e.CenterX + 4f, (float)e.CenterY - 4f, (float)e.CenterX - 4f, (float)e.CenterY + 4f);

                // Saving and restoring the transform keeps each ellipse's translation and rotation
                // from adding onto the next one.
                GraphicsState state = g.Save();
                g.TranslateTransform((float)e.CenterX, (float)e.CenterY);
                // RotateTransform expects degrees, so the Atan2 result is converted from radians.
                g.RotateTransform((float)Math.Atan2(e.DirectionAY, e.DirectionAX) * 180f / (float)Math.PI);
                g.DrawLine(pen, 0f, 0f, (float)e.RadiusA, 0f);
                g.DrawLine(pen, 0f, 0f, 0f, (float)e.RadiusB);
                g.DrawEllipse(pen, -(float)e.RadiusA, -(float)e.RadiusB, (float)e.RadiusA * 2f, (float)e.RadiusB * 2f);
                g.Restore(state);
            }
        }
    }

    /// <summary>
    /// Joins each valid grid point only to its right and lower valid neighbours, so each edge is
    /// drawn once. NaN points leave gaps in the lines.
    /// </summary>
    void DrawGrid(Graphics g) {
        if (Grid() == null)
            return;

        var cells = Grid().GetGrid();
        int rows = cells.GetLength(0);
        int columns = cells.GetLength(1);
        using (var pen = new Pen(Color.Black, 2f)) {
            pen.DashPattern = new float[] { 1f, 2f };
            for (int r = 0; r < rows; r++) {
                for (int c = 0; c < columns; c++) {
                    var point = cells[r, c];
                    if (!IsValidPoint(point))
                        continue;

                    if (c < columns - 1) {
                        var right = cells[r, c + 1];
                        if (IsValidPoint(right))
                            g.DrawLine(pen, ToPoint(point), ToPoint(right));
                    }
                    if (r < rows - 1) {
                        var below = cells[r + 1, c];
                        if (IsValidPoint(below))
                            g.DrawLine(pen, ToPoint(point), ToPoint(below));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fills the rectangle CellRect computes around each valid point. Alpha 64 keeps the frame
    /// visible underneath.
    /// </summary>
    void DrawCells(Graphics g) {
        if (Grid() == null)
            return;

        var cells = Grid().GetGrid();
        int rows = cells.GetLength(0);
        int columns = cells.GetLength(1);
        using (var brush = new SolidBrush(Color.FromArgb(64, 128, 64, 64))) {
            for (int r = 0; r < rows; r++) {
                for (int c = 0; c < columns; c++) {
                    if (!IsValidPoint(cells[r, c]))
                        continue;
                    var rect = CellRect(cells, r, c);
                    if (!rect.IsEmpty)
                        g.FillRectangle(brush, rect);
                }
            }
        }
    }

    static PointF ToPoint(Vector2d v) => new PointF((float)v.X, (float)v.Y);

    /// <summary>
    /// Accessors for the tuning values. Each value is read when its step runs, so a change takes
    /// effect on the next RunPipeline.
    /// </summary>
    int MedianRadius() => medianRadius;
    void SetMedianRadius(int v) => medianRadius = v;
    public double Sensitivity() => sensitivity;
    public void SetSensitivity(double v) => sensitivity = v;
    public double RadiusScale() => radiusScale;
    public void SetRadiusScale(double v) => radiusScale = v;
    public int MinSize() => minSize;
    public void SetMinSize(int v) => minSize = v;
    public int MaxSize() => maxSize;
    public void SetMaxSize(int v) => maxSize = v;
    public double AspectRatioLimit() => aspectRatioLimit;
    public void SetAspectRatioLimit(double v) => aspectRatioLimit = v;
    public double AreaTolerance() => areaTolerance;
    public void SetAreaTolerance(double v) => areaTolerance = v;
    public double MinCurvature() => minCurvature;
    public void SetMinCurvature(double v) => minCurvature = v;
    public double AngleTolerance() => angleTolerance;
    public void SetAngleTolerance(double v) => angleTolerance = v;

    /// <summary>
    /// Copies width*3 bytes from each source row, with source rows stride bytes apart, so any
    /// padding at the end of a source row is dropped.
    /// </summary>
    static void CopyPixels(byte[] target, IntPtr source, int width, int height, int stride) {
        // Rows are packed without padding: 3 bytes per pixel, blue first.
        for (int y = 0; y < height; y++)
            Marshal.Copy(source + y * stride, target, y * width * 3, width * 3);
    }

    void ConvertToGrayscale() {
        // Luma of the blue, green and red bytes (ITU-R BT.601 weights), rounded.
        Parallel.For(0, h, y => {
            // Each parallel iteration writes only its own row of filt. The weights sum to 1000, so
            // white gives (255000 + 500)/1000 = 255.
            for (int i = y * w, end = i + w; i < end; i++)
                filt[i] = (byte)((114 * rgb[3 * i] + 587 * rgb[3 * i + 1] + 299 * rgb[3 * i + 2] + 500) / 1000);
        });
    }

    void DrawFilteredImage(Bitmap bitmap) {
        // The filtered grey levels replace the frame's pixels.
        var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try {
            // One reused row buffer; each grey byte is written to all three channels.
            var row = new byte[w * 3];
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++)
                    row[3 * x] = row[3 * x + 1] = row[3 * x + 2] = filt[y * w + x];
                // Copied row by row because the locked bitmap's stride can exceed w*3 bytes.
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally {
            // Unlocking in finally releases the bitmap even if a copy throws.
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// Replaces each interior pixel by the median of its (2r+1)x(2r+1) neighbourhood. Results go to
    /// a separate buffer, so later windows still read unfiltered values; radius 1 gives 9-sample
    /// windows. A radius of zero or less leaves filt untouched.
    /// </summary>
    void MedianFilter() {
        var radius = MedianRadius();
        if (radius <= 0)
            return;

        var output = new byte[filt.Length];
        var windowSize = radius * 2 + 1;
        windowSize *= windowSize;
        // Moves the window start from the center row up by radius rows; adding dx then walks the
        // columns.
        var offset = -radius * w;

        // Only rows and columns at least radius pixels from the edge are visited, so every window
        // lies inside the image. Each parallel row gets its own window array.
        Parallel.For(radius, h - radius, y => {
            byte[] win = new byte[windowSize];
            int idx = y * w + radius;
            for (int x = radius; x < w - radius; x++, idx++) {
                int nextIdx = idx + offset;
                int winIdx = 0;
                for (int dy = -radius; dy <= radius; dy++) {
                    for (int dx = -radius; dx <= radius; dx++)
                        win[winIdx++] = filt[nextIdx + dx];
                    nextIdx += w;
                }
                output[idx] = NumericMethods.Median(win);
            }
        });

        // keep the border pixels unfiltered
        var i = (h - 1) * w;
        // Copies the first and last image rows.
        for (var j = 0; j < w; j++) {
            output[j] = filt[j];
            output[i + j] = filt[i + j];
        }

        // Copies the first and last pixel of each remaining row: i walks the left column and j1
        // the right one.
        i = w;
        var j1 = i + w - 1;
        for (var j = 1; j < h - 1; j++) {
            output[i] = filt[i];
            output[j1] = filt[j1];
            i += w;
            j1 += w;
        }
        // Copied back because every later step reads filt.
        Array.Copy(output, filt, output.Length);
    }

    /// <summary>
    /// Maps the grey range [min, max] linearly onto 0..255 through a lookup table. Example: min 10
    /// and max 200 give lookup[190] = 255, and a grey of 105 becomes 255*95/190 = 127.
    /// </summary>
    void Stretch() {
        var min = filt.Min();
        var max = filt.Max();
        // A full range needs no change, and a flat image would divide by zero.
        if (min == 0 && max == 255)
            return;
        if (max == min)
            return;

        var lookup = new byte[max - min + 1];
        for (int i = 0; i < lookup.Length; i++)
            lookup[i] = (byte)(255 * i / (max - min));

        Parallel.For(0, filt.Length, i => filt[i] = lookup[filt[i] - min]);
    }

    /// <summary>
    /// Histogram equalization: each grey level becomes 255 times the fraction of pixels at or below
    /// it. Example: if 30% of the pixels are at level 40 or darker, level 40 maps to 76.
    /// </summary>
    private void Normal() {
        int[] count = new int[256];
        for (int i = 0; i < filt.Length; i++)
            count[filt[i]]++;

        // Turns the histogram into cumulative counts.
        for (int i = 1; i < count.Length; i++)
            count[i] = count[i - 1] + count[i];

        byte[] norm = new byte[count.Length];
        for (int i = 0; i < norm.Length; i++)
            norm[i] = (byte)Math.Min(255L, ((long)count[i] * 255) / filt.Length);

        for (int i = 0; i < filt.Length; i++)
            filt[i] = norm[filt[i]];
    }

    /// <summary>
    /// Local adaptive threshold over a square window: threshold = mean*(1 + k*(stdDev/128 - 1)),
    /// where k is Sensitivity. Mean and variance come from integral images of values and squares,
    /// so each window costs four lookups whatever its size.
    /// </summary>
    void Threshold() {
        // The integral tables are (w+1) by (h+1), with a zero first row and column. Entry (x, y)
        // holds the sum over all pixels above and to the left of that corner.
        var sums = new int[(w + 1) * (h + 1)];
        var squares = new long[sums.Length];

        // dst starts at (1,1) of the padded table, index w+2, and up at (0,1), index 1, the entry
        // just above it.
        int src = 0, dst = w + 2, up = 1;
        for (int y = 0; y < h; y++) {
            int rowSum = 0;
            long rowSquares = 0L;
            for (int x = 0; x < w; x++) {
                byte v = filt[src];
                rowSum += v;
                rowSquares += v * v;
                sums[dst] = sums[up] + rowSum;
                squares[dst] = squares[up] + rowSquares;
                src++;
                dst++;
                up++;
            }
            // Skips the padding column, so both indices land in column 1 of the next table row.
            dst++;
            up++;
        }

        // Example: 640x480 with cellSizeMax 12 gives max(53, 40)/4 = 13, a window of up to 27x27
        // pixels, clipped at the image edges.
        var radius = Math.Max(w / CellSizeMax(), h / CellSizeMax()) / 4;
        var k = Sensitivity();
        Parallel.For(0, h, y => {
            var i = y * w;
            for (var x = 0; x < w; x++, i++) {
                int wx1 = Math.Max(0, x - radius), wx2 = Math.Min(w, x + radius + 1);
                int wy1 = Math.Max(0, y - radius), wy2 = Math.Min(h, y + radius + 1);
                // Pixel count of the clipped window, so edge windows average correctly.
                int wln = (wx2 - wx1) * (wy2 - wy1);

                // Row bounds become offsets into the padded table, whose rows are w+1 wide. The
                // exclusive bounds wx2 and wy2 address the corner just past the window.
                wy1 *= w + 1;
                wy2 *= w + 1;

                // Inclusion-exclusion over the four corners gives the window sum.
                var sum = sums[wx2 + wy2] + sums[wx1 + wy1] - sums[wx2 + wy1] - sums[wx1 + wy2];
                var sumQ = squares[wx2 + wy2] + squares[wx1 + wy1] - squares[wx2 + wy1] - squares[wx1 + wy2];

                double mean = (double)sum / wln;
                // Clamped at zero because rounding can make the variance slightly negative.
                double stdDev = Math.Sqrt(Math.Max(0, ((double)sumQ / wln) - (mean * mean)));
                // Example with k = 0.1: mean 100 and stdDev 64 give 100*(1 + 0.1*(0.5 - 1)) = 95.
                // A stdDev below 128 puts the threshold under the mean.
                double v = mean * (1 + k * (stdDev / 128 - 1));

                // -1 marks foreground for LabelComponents; 0 is background.
                segs[i] = filt[i] < v ? -1 : 0;
            }
        });
    }

    /// <summary>Connected component labeling.</summary>
    void LabelComponents() {
        // Maps a provisional label to a smaller equivalent one. Following the chain until no entry
        // is found reaches the component's smallest label.
        var backTrack = new Dictionary<int, int>();

        // First pass: provisional labels, merges stored in backTrack.
        int cur = 1;
        var j = 0;
        // Four-connected labeling: a foreground pixel takes the label of its left neighbour,
        // otherwise the one above, otherwise a new label.
        for (int y = 0; y < h; y++) {
            // left holds the current row's previous label, or 0 after background and at each row
            // start.
            int left = 0;
            for (int x = 0; x < w; x++) {
                if (segs[j] != 0) {
                    // The pixel above already carries a provisional label; background there is 0.
                    var up = y > 0 ? segs[j - w] : 0;
                    int label;
                    if (left <= 0) {
                        if (up <= 0)
                            label = cur++;
                        else
                            label = up;
                    }
                    else
                        label = left;

                    segs[j] = label;
                    left = label;
                    // When left and above differ, the two labels are recorded as equivalent, and
                    // the pixel switches to the label above, which also carries on to the right.
                    if (up > 0 && up != label) {
                        AddEquivalence(backTrack, up, label);
                        segs[j] = up;
                        left = up;
                    }
                }
                else
                    left = 0;
                j++;
            }
        }

        // Second pass: resolve merged labels and collect statistics.
        segments.Clear();

        j = 0;
        // The last raw and resolved labels are cached, so runs of pixels with the same provisional
        // label skip the chain walk and the list search.
        LabelStatistics lastSeg = null;
        int lastRaw = -1;
        int lastResolved = -1;
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                var segLab = segs[j];
                if (segLab > 0) {
                    if (segLab == lastRaw)
                        segLab = lastResolved;
                    else {
                        lastRaw = segLab;
                        int tmp;
                        while (backTrack.TryGetValue(segLab, out tmp))
                            segLab = tmp;
                        lastResolved = segLab;
                    }

                    segs[j] = segLab;

                    // Falls back to a linear search of segments when the label differs from the
                    // previous pixel's.
                    var curSeg = lastSeg != null && lastSeg.Label == segLab
                        ? lastSeg
                        : segments.FirstOrDefault(s => s.Label == segLab);

                    // The Row fields receive x and the Column fields receive y.
                    if (curSeg == null) {
                        curSeg = new LabelStatistics {
                            Label = segLab,
                            MinRow = x, MaxRow = x,
                            MinColumn = y, MaxColumn = y
                        };
                        segments.Add(curSeg);
                    }
                    else {
                        curSeg.MinRow = Math.Min(curSeg.MinRow, x);
                        curSeg.MinColumn = Math.Min(curSeg.MinColumn, y);
                        curSeg.MaxRow = Math.Max(curSeg.MaxRow, x);
                        curSeg.MaxColumn = Math.Max(curSeg.MaxColumn, y);
                    }

                    curSeg.Count++;
                    // These sums let FitEllipses compute the mean and covariance of pixel
                    // positions without revisiting pixels.
                    curSeg.SumRow += x;
                    curSeg.SumColumn += y;
                    curSeg.SumRowSquared += x * x;
                    curSeg.SumColumnSquared += y * y;
                    curSeg.SumRowColumn += x * y;

                    lastSeg = curSeg;
                }

                j++;
            }
        }
    }

    /// <summary>
    /// Records a ~ b so that each key maps to a smaller label. When b already maps elsewhere, the
    /// larger of the two targets is chained to the smaller. Example: with 5 -&gt; 3, adding (2, 5)
    /// calls AddEquivalence(2, 3), which sets 3 -&gt; 2, so 5 resolves through 3 to 2.
    /// </summary>
    void AddEquivalence(Dictionary<int, int> backTrack, int a, int b) {
        if (a > b) {
            AddEquivalence(backTrack, b, a);
            return;
        }
        if (a == b)
            return;

        int existing;
        if (backTrack.TryGetValue(b, out existing)) {
            if (existing == a)
                return;
            if (existing < a) {
                backTrack[b] = a;
                AddEquivalence(backTrack, existing, a);
                return;
            }
            AddEquivalence(backTrack, a, existing);
            return;
        }
        backTrack[b] = a;
    }

    /// <summary>
    /// Joins segments that come within searchRadius pixels of each other, so a blob split by
    /// thresholding is fitted as one. Example: MinSize 6 gives searchRadius 6/4 + 2 = 3.
    /// </summary>
    void MergeNearbySegments() {
        var searchRadius = MinSize() / 4 + 2;
        bool merged;
        do {
            merged = false;
            for (int a = 0; a < segments.Count - 1; a++) {
                var first = segments[a];
                for (int b = a + 1; b < segments.Count; b++) {
                    var second = segments[b];
                    if (CanMerge(first, second)) {
                        Merge(first, second);
                        // After a merge, a-- cancels the loop's a++. The grown first segment is
                        // then checked again against the rest of the list, where it may now reach
                        // segments it could not before.
                        a--;
                        break;
                    }
                }
            }
        } while (merged);

        // Orders the pair so s1 has the smaller pixel count. It scans s1's pixels that lie within
        // s2's bounding box grown by searchRadius, and for each one searches s2's pixels in a
        // square around it. It returns true at the first pair whose Euclidean distance is at most
        // searchRadius.
        bool CanMerge(LabelStatistics s1, LabelStatistics s2) {
            if (s1.Count > s2.Count)
                return CanMerge(s2, s1);

            var radiusSq = searchRadius * searchRadius;
            var x1 = Math.Max(s1.MinRow, s2.MinRow - searchRadius);
            var y1 = Math.Max(s1.MinColumn, s2.MinColumn - searchRadius);
            var x2 = Math.Min(s1.MaxRow, s2.MaxRow + searchRadius);
            var y2 = Math.Min(s1.MaxColumn, s2.MaxColumn + searchRadius);
            // The grown boxes do not overlap, so no pixel pair can be close enough.
            if (x1 > x2 || y1 > y2)
                return false;

            for (int y = y1; y <= y2; y++) {
                for (int x = x1; x <= x2; x++) {
                    // Pixels are matched by label in segs, so other segments' pixels inside the
                    // box are skipped.
                    if (segs[x + y * w] != s1.Label)
                        continue;

                    var nx1 = Math.Max(s2.MinRow, x - searchRadius);
                    var ny1 = Math.Max(s2.MinColumn, y - searchRadius);
                    var nx2 = Math.Min(s2.MaxRow, x + searchRadius);
                    var ny2 = Math.Min(s2.MaxColumn, y + searchRadius);
                    if (nx1 > nx2 || ny1 > ny2)
                        continue;

                    for (int ny = ny1; ny <= ny2; ny++) {
                        for (int nx = nx1; nx <= nx2; nx++) {
                            if (segs[nx + ny * w] == s2.Label && (x - nx) * (x - nx) + (y - ny) * (y - ny) <= radiusSq)
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        // Relabels the source's pixels inside its bounding box, adds its counts, sums and bounds
        // to the target, and removes it from the list. Because the statistics are plain sums, the
        // result equals labeling both blobs as one.
        void Merge(LabelStatistics target, LabelStatistics source) {
            for (int y = source.MinColumn; y <= source.MaxColumn; y++) {
                for (int x = source.MinRow; x <= source.MaxRow; x++) {
                    int i = x + y * w;
                    if (segs[i] == source.Label)
                        segs[i] = target.Label;
                }
            }
            target.MinRow = Math.Min(target.MinRow, source.MinRow);
            target.MinColumn = Math.Min(target.MinColumn, source.MinColumn);
            target.MaxRow = Math.Max(target.MaxRow, source.MaxRow);
            target.MaxColumn = Math.Max(target.MaxColumn, source.MaxColumn);
            target.Count += source.Count;
            target.SumRow += source.SumRow;
            target.SumColumn += source.SumColumn;
            target.SumRowSquared += source.SumRowSquared;
            target.SumColumnSquared += source.SumColumnSquared;
            target.SumRowColumn += source.SumRowColumn;
            segments.Remove(source);
        }
    }

    /// <summary>
    /// Iterates backwards so RemoveAt never shifts an unvisited entry. Example with MaxSize 104: a
    /// segment is dropped when it has more than 10816 pixels or spans more than 104 pixels in x or
    /// y.
    /// </summary>
    void RemoveLargeSegments() {
        for (int i = segments.Count - 1; i >= 0; i--) {
            var s = segments[i];
            if (s.Count > MaxSize() * MaxSize()
                || s.MaxRow - s.MinRow > MaxSize()
                || s.MaxColumn - s.MinColumn > MaxSize())
                segments.RemoveAt(i);
        }
    }

    /// <summary>
    /// Example with MinSize 6: a segment is dropped when it has fewer than 36/2 = 18 pixels or
    /// spans less than 6 pixels in x or y.
    /// </summary>
    void RemoveSmallSegments() {
        for (int i = segments.Count - 1; i >= 0; i--) {
            var s = segments[i];
            if (s.Count < MinSize() * MinSize() / 2
                || s.MaxRow - s.MinRow < MinSize()
                || s.MaxColumn - s.MinColumn < MinSize())
                segments.RemoveAt(i);
        }
    }

    /// <summary>
    /// Fits each segment from the second moments of its pixel positions. The center is the mean
    /// position, and the covariance matrix has eigenvalues mean ± root, which AxisLength turns into
    /// radii.
    /// </summary>
    void FitEllipses() {
        ellipses.Clear();

        foreach (var s in segments) {
            var cx = (double)s.SumRow / s.Count;
            var cy = (double)s.SumColumn / s.Count;
            var xx = (double)s.SumRowSquared / s.Count - cx * cx;
            var yy = (double)s.SumColumnSquared / s.Count - cy * cy;
            var xy = (double)s.SumRowColumn / s.Count - cx * cy;

            var root = Math.Sqrt((xx - yy) * (xx - yy) / 4 + xy * xy);
            var mean = (xx + yy) / 2;

            var e = new EllipseModel { Label = s.Label, CenterX = cx, CenterY = cy };
            // Nearly circular: the eigenvalue spread is under 2% of the mean, so the axis
            // directions are ill-defined. Fixed x and y axes with equal radii are used instead.
            if (root * 50 < mean) {
                e.RadiusA = e.RadiusB = AxisLength(mean);
                e.DirectionAX = 1;
                e.DirectionAY = 0;
                e.DirectionBX = 0;
                e.DirectionBY = 1;
            }
            else {
                var small = mean - root;
                var large = mean + root;
                // The small eigenvalue's eigenvector solves (xx - small)·vx + xy·vy = 0. Of the
                // two ways to write it, the one dividing by the larger of |xx - small| and |xy| is
                // used. In this branch B gets the small eigenvalue and in the other A does, so A
                // is not always the longer axis.
                if (Math.Abs(xx - small) > Math.Abs(xy)) {
                    e.DirectionBY = 1;
                    e.DirectionBX = -xy / (xx - small);
                    Normalize(ref e.DirectionBX, ref e.DirectionBY);
                    e.RadiusB = AxisLength(small);
                    // The other axis is the first one rotated by a right angle.
                    e.DirectionAX = e.DirectionBY;
                    e.DirectionAY = -e.DirectionBX;
                    e.RadiusA = AxisLength(large);
                }
                else {
                    e.DirectionAX = 1;
                    e.DirectionAY = -(xx - small) / xy;
                    Normalize(ref e.DirectionAX, ref e.DirectionAY);
                    e.RadiusA = AxisLength(small);
                    e.DirectionBX = -e.DirectionAY;
                    e.DirectionBY = e.DirectionAX;
                    e.RadiusB = AxisLength(large);
                }
            }
            ellipses.Add(e);
        }
    }

    /// <summary>
    /// A filled disc of radius R has variance R²/4 along any axis, so the square root of the
    /// variance is R/2. With the default scale 1.9, a disc of radius 10 (variance 25) yields 5*1.9
    /// = 9.5.
    /// </summary>
    double AxisLength(double variance) => Math.Sqrt(variance) * RadiusScale();

    /// <summary>
    /// Vectors of length Epsilon or less are left unchanged, avoiding a division by zero.
    /// </summary>
    void Normalize(ref double x, ref double y) {
        var length = Math.Sqrt(x * x + y * y);
        if (length > Epsilon) {
            x = x / length;
            y = y / length;
        }
    }

    /// <summary>
    /// Drops fits whose diameters fall outside MinSize..MaxSize, whose axis ratio exceeds
    /// AspectRatioLimit, or whose segment pixel count is further from the expected area than
    /// tolerance times AreaTolerance.
    /// </summary>
    void FilterEllipses() {
        for (int i = ellipses.Count - 1; i >= 0; i--) {
            var e = ellipses[i];
            // Single needs exactly one segment with the label. Each ellipse was built from one
            // surviving segment, and nothing changes segments between FitEllipses and here.
            var segment = segments.Single(s => s.Label == e.Label);

            // The ellipse area minus two crossing strips, each EdgeWidth wide and EdgeLength long,
            // with their overlap added back once. Example for a = b = 10: 314.2 - 2*(2*14) + 2*2 =
            // 262.2.
            var expectedArea = Math.PI * e.RadiusA * e.RadiusB
                               - EdgeWidth(e.RadiusA) * EdgeLength(e.RadiusA)
                               - EdgeWidth(e.RadiusB) * EdgeLength(e.RadiusB)
                               + EdgeWidth(e.RadiusA) * EdgeWidth(e.RadiusB);
            // Example for a = b = 10: 4*314.2/20 + 28 + 28 = 118.8, and the default AreaTolerance
            // 4 allows a mismatch of about 475 pixels.
            var tolerance = 4 * (Math.PI * e.RadiusA * e.RadiusB + Math.Abs(e.RadiusA - e.RadiusB)) / (e.RadiusA + e.RadiusB)
                            + 2 * EdgeLength(e.RadiusA) + 2 * EdgeLength(e.RadiusB);

            bool tooSmall = e.RadiusA * 2 < MinSize() || e.RadiusB * 2 < MinSize();
            bool tooLarge = e.RadiusA * 2 > MaxSize() || e.RadiusB * 2 > MaxSize();
            bool tooElongated = Math.Max(e.RadiusA, e.RadiusB) / Math.Min(e.RadiusA, e.RadiusB) > AspectRatioLimit();
            bool areaMismatch = Math.Abs(expectedArea - segment.Count) > tolerance * AreaTolerance();

            if (tooSmall | tooLarge | tooElongated | areaMismatch)
                ellipses.RemoveAt(i);
        }
    }

    /// <summary>
    /// A fifth of the radius, for example 2 for radius 10.
    /// </summary>
    static double EdgeWidth(double radius) => radius * 2 / 10;

    /// <summary>
    /// The diameter less three edge widths, i.e. 1.4 times the radius: 14 for radius 10.
    /// </summary>
    static double EdgeLength(double radius) => 2 * radius - 3 * EdgeWidth(radius);

    /// <summary>
    /// For each ellipse, builds a 36-bin histogram of darkness by direction inside the disc of its
    /// smaller radius. It finds two minima more than 45 degrees apart and refines each with a
    /// parabola. An ellipse becomes a candidate only if both refinements succeed; the candidate
    /// stores both angles and the ellipse's radius along each.
    /// </summary>
    void FindCandidates() {
        candidates.Clear();

        foreach (var e in ellipses) {
            var radius = Math.Min(e.RadiusA, e.RadiusB);
            // Discs under radius 3 hold too few pixels per direction bin.
            if (radius < 3)
                continue;

            int x1 = Math.Max(0, (int)Math.Floor(e.CenterX - radius));
            int x2 = Math.Min(w - 1, (int)Math.Ceiling(e.CenterX + radius));
            int y1 = Math.Max(0, (int)Math.Floor(e.CenterY - radius));
            int y2 = Math.Min(h - 1, (int)Math.Ceiling(e.CenterY + radius));

            byte min = 255;
            byte max = 0;
            for (int y = y1; y <= y2; y++) {
                for (int x = x1; x <= x2; x++) {
                    double dx = x - e.CenterX;
                    double dy = y - e.CenterY;
                    if (dx * dx + dy * dy <= radius * radius) {
                        var v = filt[y * w + x];
                        min = Math.Min(v, min);
                        max = Math.Max(v, max);
                    }
                }
            }

            // With a contrast of 2 grey levels or less, the weights would be noise. Skipping these
            // ellipses also keeps max - min above 2 for every candidate, and RefineCenters divides
            // by it.
            if (max - min <= 2)
                continue;

            var histogram = new double[36];
            for (int y = y1; y <= y2; y++) {
                for (int x = x1; x <= x2; x++) {
                    double dx = x - e.CenterX;
                    double dy = y - e.CenterY;
                    if (dx * dx + dy * dy <= radius * radius) {
                        // Atan2/π*36 spans -36..36, so directions fold to a 180-degree period with
                        // 5 degrees per bin. Negative bins shift up by 36, and 36 wraps to 0.
                        // Example: a pixel straight below the center (90°) lands in bin 18.
                        var bin = (int)Math.Round(Math.Atan2(dy, dx) / Math.PI * histogram.Length);
                        if (bin < 0)
                            bin += histogram.Length;
                        if (bin >= histogram.Length)
                            bin = histogram.Length - bin;
                        var v = filt[y * w + x];
                        // Each pixel adds its darkness scaled to 0..1: 1 at the disc's minimum
                        // grey, 0 at its maximum.
                        histogram[bin] += (double)(max - v) / (max - min);
                    }
                }
            }

            // first is the lowest-index bin holding the smallest total.
            var firstValue = histogram.Min();
            var first = -1;
            for (int i = 0; i < histogram.Length; i++) {
                if (histogram[i] == firstValue) {
                    first = i;
                    break;
                }
            }

            var secondValue = double.MaxValue;
            var second = -1;
            var quarter = histogram.Length / 4;
            for (int i = 0; i < histogram.Length; i++) {
                // Considers only bins more than a quarter of the histogram (9 bins, 45 degrees)
                // from first, measured cyclically.
                if (Math.Abs(first - i) > quarter && histogram.Length - Math.Abs(first - i) > quarter && histogram[i] < secondValue) {
                    secondValue = histogram[i];
                    second = i;
                }
            }

            var half = histogram.Length / 2;
            // Swaps so first is the minimum farther from bin 18 (90°). Angle1 thus gets the
            // direction nearer horizontal and Angle2 the one nearer vertical.
            if (Math.Abs(first - half) < Math.Abs(second - half)) {
                var tmpIndex = first;
                first = second;
                second = tmpIndex;
                var tmpValue = firstValue;
                firstValue = secondValue;
                secondValue = tmpValue;
            }

            double angle1, angle2;
            if (FitMinimum(histogram, first, radius, out angle1) && FitMinimum(histogram, second, radius, out angle2)) {
                candidates.Add(new EllipseCandidate {
                    Id = e.Label,
                    CenterX = e.CenterX,
                    CenterY = e.CenterY,
                    MinIntensity = min,
                    MaxIntensity = max,
                    Angle1 = angle1,
                    Angle2 = angle2,
                    Radius1 = RadiusAlong(e, angle1),
                    Radius2 = RadiusAlong(e, angle2)
                });
            }
        }
    }

    /// <summary>
    /// Distance from the center to the ellipse boundary in the given direction. With u the
    /// direction's component along A and v along B, the boundary point (RadiusA cos t, RadiusB sin
    /// t) is parallel to (u, v) when tan t = v·RadiusA/(u·RadiusB). For a circle it returns the
    /// radius at any angle.
    /// </summary>
    static double RadiusAlong(EllipseModel e, double angle) {
        var rad = angle * Math.PI / 180;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var alongA = cos * e.DirectionAX + sin * e.DirectionAY;
        var t = Math.Atan2((cos * e.DirectionBX + sin * e.DirectionBY) * e.RadiusA, alongA * e.RadiusB);
        var x = e.RadiusA * Math.Cos(t);
        var y = e.RadiusB * Math.Sin(t);
        return Math.Sqrt(x * x + y * y);
    }

    /// <summary>
    /// Fits a parabola to the seven bins centered on index, wrapping cyclically, with values
    /// divided by the squared radius. It accepts when the parabola opens upward by more than
    /// MinCurvature/900 and its vertex lies within 6 bins. The vertex bin times 5 gives degrees,
    /// and angles above 135 are reduced by 180. Example: index 35 with offset -0.4 gives 34.6*5 =
    /// 173, returned as -7.
    /// </summary>
    bool FitMinimum(double[] histogram, int index, double radius, out double angle) {
        var xs = new double[7];
        var ys = new double[7];
        var norm = radius * radius;
        for (int i = -3; i <= 3; i++) {
            xs[3 + i] = i;
            // C# % keeps the sign of a negative left operand, so negative bins are shifted up.
            var bin = (index + i) % histogram.Length;
            if (bin < 0)
                bin += histogram.Length;
            ys[3 + i] = histogram[bin] / norm;
        }

        double a, b, c;
        if (NumericMethods.FitQuadratic(xs, ys, out a, out b, out c) && a > MinCurvature() / 900) {
            var offset = -b / (2 * a);
            if (Math.Abs(offset) <= 6) {
                angle = (index + offset) * 180 / histogram.Length;
                if (angle > 135)
                    angle = angle - 180;
                return true;
            }
        }
        angle = double.NaN;
        return false;
    }

    /// <summary>
    /// Seeds the grid at the candidate nearest the point formed by the median x and median y (the
    /// upper median for an even count) and gives it row 0, column 0. PropagateFrom then fills
    /// indices outward, so other indices can be negative.
    /// </summary>
    void AssignGridIndices() {
        if (candidates.Count == 0)
            return;

        var xs = candidates.Select(e => e.CenterX).OrderBy(x => x).ToList();
        var medianX = xs[xs.Count / 2];
        var ys = candidates.Select(e => e.CenterY).OrderBy(y => y).ToList();
        var medianY = ys[ys.Count / 2];

        var index = FindNearest(medianX, medianY);
        if (index >= 0) {
            var c = candidates[index];
            c.Row = 0;
            c.Column = 0;
            PropagateFrom(index);
        }
    }

    /// <summary>
    /// Predicts the four neighbour positions at three times the candidate's radius along its axes:
    /// along Angle1 for columns ±1 and along Angle2 for rows ±1. Example: center (100, 100), Angle1
    /// 0 and Radius1 10 predict column+1 at (130, 100).
    /// </summary>
    void PropagateFrom(int index) {
        if (index < 0 || index >= candidates.Count)
            return;

        var c = candidates[index];
        if (!c.IsValid())
            return;

        var step1 = c.Radius1 * 3;
        var step2 = c.Radius2 * 3;

        var dir1 = Direction(c.Angle1);
        var dx = dir1.Item1 * step1;
        var dy = dir1.Item2 * step1;
        TryAssign(c.Row.Value, c.Column.Value - 1, c.CenterX - dx, c.CenterY - dy, step1, step2);
        TryAssign(c.Row.Value, c.Column.Value + 1, c.CenterX + dx, c.CenterY + dy, step1, step2);

        var dir2 = Direction(c.Angle2);
        dx = dir2.Item1 * step2;
        dy = dir2.Item2 * step2;
        TryAssign(c.Row.Value + 1, c.Column.Value, c.CenterX + dx, c.CenterY + dy, step1, step2);
        TryAssign(c.Row.Value - 1, c.Column.Value, c.CenterX - dx, c.CenterY - dy, step1, step2);
    }

    /// <summary>
    /// Takes the candidate nearest the predicted point. It is accepted only if it is not rejected,
    /// its own spacings (3×radius) are within 50% of the caller's, and it lies within the mean of
    /// its two radii from the prediction. Example: step1 30 with Radius1 16 gives |48 - 30|/30 =
    /// 60%, so it is skipped.
    /// </summary>
    void TryAssign(int row, int column, double x, double y, double step1, double step2) {
        var index = FindNearest(x, y);
        if (index < 0)
            return;

        var c = candidates[index];
        if (c.Rejected)
            return;
        if (Math.Abs(c.Radius1 * 3 - step1) / step1 * 100 > 50)
            return;
        if (Math.Abs(c.Radius2 * 3 - step2) / step2 * 100 > 50)
            return;

        var distance = DistanceSquared(c, x, y);
        var radius = (c.Radius1 + c.Radius2) / 2;
        if (distance > radius * radius)
            return;

        // Taken before assigning, so only a candidate's first indexing recurses; revisits end the
        // recursion.
        bool isNew = !c.Row.HasValue || !c.Column.HasValue;
        // A candidate reached with a different row or column is rejected instead of reindexed.
        if (c.Row.HasValue && c.Row.Value != row)
            c.Rejected = true;
        else
            c.Row = row;

        if (c.Column.HasValue && c.Column.Value != column)
            c.Rejected = true;
        else
            c.Column = column;

        if (isNew)
            PropagateFrom(index);
    }

    /// <summary>
    /// Linear search over every candidate, rejected ones included. It returns -1 only for an empty
    /// list, and ties keep the earlier index.
    /// </summary>
    int FindNearest(double x, double y) {
        int best = -1;
        double bestDistance = double.MaxValue;
        for (int i = 0; i < candidates.Count; i++) {
            var d = DistanceSquared(candidates[i], x, y);
            if (d < bestDistance) {
                bestDistance = d;
                best = i;
            }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static double DistanceSquared(EllipseCandidate c, double x, double y) {
        var dx = c.CenterX - x;
        var dy = c.CenterY - y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Compares each valid candidate's Angle1 with the measured direction to its column neighbours,
    /// and Angle2 with the direction to its row neighbours, both via NeighborAngle. A difference
    /// beyond AngleTolerance rejects the candidate. The list is a snapshot, but rejections take
    /// effect at once, so later candidates no longer use a rejected one as a neighbour.
    /// </summary>
    void RejectInconsistentAngles() {
        foreach (var c in ValidCandidates().ToList()) {
            var horizontal = NeighborAngle(c, HorizontalAngle);
            if (horizontal.HasValue && !AngleMatches(c.Angle1, horizontal.Value)) {
                c.Rejected = true;
                continue;
            }
            var vertical = NeighborAngle(c, VerticalAngle);
            if (vertical.HasValue && !AngleMatches(c.Angle2, vertical.Value))
                c.Rejected = true;
        }
    }

    /// <summary>
    /// Wraps the angle once into [-180, 180] and compares the circular difference. Example: angle
    /// 10 and reference 4 differ by 6 and match; reference -170 differs by 180 and does not.
    /// </summary>
    bool AngleMatches(double angle, double reference) {
        if (angle < -180)
            angle += 360;
        if (angle > 180)
            angle -= 360;
        var d = Math.Abs(reference - angle);
        d = Math.Min(d, 360 - d);
        return d <= AngleTolerance();
    }

    /// <summary>
    /// Unit vector for an angle in degrees.
    /// </summary>
    static Tuple<double, double> Direction(double angle) {
        var rad = angle * Math.PI / 180;
        return Tuple.Create(Math.Cos(rad), Math.Sin(rad));
    }

    /// <summary>
    /// Replaces each valid candidate's angles with directions measured between neighbouring
    /// centers. The values depend only on centers and indices, never on other angles, so the update
    /// order does not change the result.
    /// </summary>
    void SmoothAngles() {
        foreach (var c in ValidCandidates()) {
            var horizontal = NeighborAngle(c, HorizontalAngle);
            if (horizontal.HasValue)
                c.Angle1 = horizontal.Value;
            var vertical = NeighborAngle(c, VerticalAngle);
            if (vertical.HasValue)
                c.Angle2 = vertical.Value;
        }
    }

    /// <summary>
    /// Looks at the candidate and its four grid neighbours that are not rejected and keeps those
    /// for which selector returns an angle. It returns the angle of the one whose center is
    /// nearest, or null when none has one.
    /// </summary>
    double? NeighborAngle(EllipseCandidate candidate, Func<EllipseCandidate, double?> selector) {
        return NeighbourOffsets
            .Select(o => new Cell<int?, int?>(candidate.Row + o.Item1, candidate.Column + o.Item2))
            .Select(cell => candidates.FirstOrDefault(e => e.Row == cell.Row && e.Column == cell.Column && !e.Rejected))
            .Where(e => e != null)
            .Select(e => new Pair4<EllipseCandidate, double?>(e, selector(e)))
            .Where(p => p.GetSecond().HasValue)
            .OrderBy(p => DistanceSquared(candidate, p.GetFirst().CenterX, p.GetFirst().CenterY))
            .FirstOrDefault()?.GetSecond();
    }

    /// <summary>
    /// Direction toward increasing column, in degrees from -180 to 180. It uses the neighbours one
    /// column away on either side, or two columns away when neither near one exists; null
    /// otherwise.
    /// </summary>
    double? HorizontalAngle(EllipseCandidate c) {
        for (int step = 1; step <= 2; step++) {
            var direction = AverageDirection(DirectionTo(c, 0, step), DirectionTo(c, 0, -step));
            if (direction != null)
                return ToDegrees(direction);
        }
        return null;
    }

    double? VerticalAngle(EllipseCandidate c) {
        for (int step = 1; step <= 2; step++) {
            var direction = AverageDirection(DirectionTo(c, step, 0), DirectionTo(c, -step, 0));
            if (direction != null)
                return ToDegrees(direction);
        }
        return null;
    }

    /// <summary>
    /// The backward vector points away from the forward direction, so it is subtracted. Example:
    /// forward (1, 0) and backward (-1, 0.2) give (1, -0.1). The result is not normalized, which
    /// Atan2 does not need.
    /// </summary>
    static Tuple<double, double> AverageDirection(Tuple<double, double> forward, Tuple<double, double> backward) {
        if (forward != null && backward != null)
            return Tuple.Create((forward.Item1 - backward.Item1) / 2, (forward.Item2 - backward.Item2) / 2);
        if (forward != null)
            return forward;
        if (backward == null)
            return null;
        return Tuple.Create(-backward.Item1, -backward.Item2);
    }

    /// <summary>
    /// c must already have a row and column; every caller passes a valid candidate. Returns a unit
    /// vector, or the raw difference when the centers coincide.
    /// </summary>
    Tuple<double, double> DirectionTo(EllipseCandidate c, int rowStep, int columnStep) {
        var neighbor = FindCandidate(c.Row.Value + rowStep, c.Column.Value + columnStep);
        if (neighbor == null || !neighbor.IsValid())
            return null;

        var dx = neighbor.CenterX - c.CenterX;
        var dy = neighbor.CenterY - c.CenterY;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length > Epsilon) {
            dx /= length;
            dy /= length;
        }
        return Tuple.Create(dx, dy);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static double ToDegrees(Tuple<double, double> direction) => Math.Atan2(direction.Item2, direction.Item1) * 180 / Math.PI;

    /// <summary>
    /// Shifts each valid candidate's center toward the centroid of the bright part of its intensity
    /// profile along each axis. Nearby pixels are projected onto skewed coordinates s along dir1
    /// and t along dir2, solving d = s·dir1 + t·dir2 by Cramer's rule, and binned into weighted
    /// profiles. Each parallel iteration writes only its own candidate.
    /// </summary>
    void RefineCenters() {
        var validCandidates = ValidCandidates().ToList();
        Parallel.For(0, validCandidates.Count, index => {
            var c = validCandidates[index];
            // Example: radii 10 and 12 give radius 5, reach 4 and profiles of 9 bins.
            var radius = Math.Max(2, Math.Min(c.Radius1, c.Radius2) / 2);
            var dir1 = Direction(c.Angle1);
            var dir2 = Direction(c.Angle2);
            var reach = Math.Max(1, 0.8 * radius);

            int x1 = Math.Max(0, (int)Math.Floor(c.CenterX - reach - 1));
            int x2 = Math.Min(w - 1, (int)Math.Ceiling(c.CenterX + reach + 1));
            int y1 = Math.Max(0, (int)Math.Floor(c.CenterY - reach - 1));
            int y2 = Math.Min(h - 1, (int)Math.Ceiling(c.CenterY + reach + 1));

            var size = (int)Math.Ceiling(reach) * 2 + 1;
            var profile1 = new double[size];
            var weights1 = new double[size];
            var profile2 = new double[size];
            var weights2 = new double[size];

            for (int y = y1; y <= y2; y++) {
                for (int x = x1; x <= x2; x++) {
                    double dx = x - c.CenterX;
                    double dy = y - c.CenterY;
                    // The cube-root weight fades to zero about half a pixel past reach.
                    float distance = 1 / NumericMethods.FastInverseSqrt((float)(dx * dx + dy * dy));
                    double weight = NumericMethods.CubicRoot(reach - distance + 0.5);
                    if (weight > Epsilon) {
                        // Grey scaled to the candidate's own range; FindCandidates guarantees a
                        // range above 2.
                        var value = (double)(filt[y * w + x] - c.MinIntensity) / (c.MaxIntensity - c.MinIntensity);

                        // The center bin is (size - 1)/2, so a pixel exactly at the center lands
                        // in bin 4 of 9.
                        var s = (int)Math.Round((dx * dir2.Item2 - dy * dir2.Item1) / (dir1.Item1 * dir2.Item2 - dir1.Item2 * dir2.Item1)) + (profile1.Length - 1) / 2;
                        if (s >= 0 && s < profile1.Length) {
                            profile1[s] += value * weight;
                            weights1[s] += weight;
                        }

                        var t = (int)Math.Round((dx * dir1.Item2 - dy * dir1.Item1) / (dir2.Item1 * dir1.Item2 - dir2.Item2 * dir1.Item1)) + (profile2.Length - 1) / 2;
                        if (t >= 0 && t < profile2.Length) {
                            profile2[t] += value * weight;
                            weights2[t] += weight;
                        }
                    }
                }
            }

            // Offsets are measured in steps of the unit axis vectors, so they convert back to x
            // and y through those vectors.
            var offset1 = ProfileOffset(profile1, weights1);
            var offset2 = ProfileOffset(profile2, weights2);
            c.CenterX += offset1 * dir1.Item1 + offset2 * dir2.Item1;
            c.CenterY += offset1 * dir1.Item2 + offset2 * dir2.Item2;
        });
    }

    /// <summary>
    /// Uses only the middle half of the bins. It averages each bin, splits at the midpoint between
    /// the lowest and highest averages, and returns the value-weighted mean offset from the center
    /// bin of the bins above that midpoint. It returns 0 when no bin has weight or none lies above
    /// the midpoint. Example: size 9 uses bins 2 to 5; if only bins 4 and 5 are bright, with equal
    /// values, the result is 0.5.
    /// </summary>
    double ProfileOffset(double[] profile, double[] weights) {
        int from = profile.Length / 4;
        int to = profile.Length * 3 / 4;

        double min = double.MaxValue;
        double max = double.MinValue;
        for (int i = from; i < to; i++) {
            var weight = weights[i];
            if (weight > Epsilon) {
                var v = profile[i] / weight;
                if (v > max)
                    max = v;
                if (v < min)
                    min = v;
            }
        }
        if (min > max)
            return 0;

        var middle = (min + max) / 2;
        double sum = 0;
        double total = 0;
        for (int i = from; i < to; i++) {
            var weight = weights[i];
            if (weight > Epsilon) {
                var v = profile[i] / weight;
                if (v > middle) {
                    sum += v * (i - (profile.Length - 1) / 2);
                    total += v;
                }
            }
        }
        if (!(total > Epsilon))
            return 0;
        return sum / total;
    }

    /// <summary>
    /// Evaluates MatchError on a square grid of trial centers around each valid candidate, fits a
    /// quadratic surface to the errors, and moves the center to the surface's stationary point.
    /// Example: smaller radius 10 gives radius 5, range 2.5, step 0.625 and steps 4, so 9x9 = 81
    /// trials within ±2.5 pixels.
    /// </summary>
    void RefineCentersByFit() {
        var validCandidates = ValidCandidates().ToList();
        Parallel.For(0, validCandidates.Count, index => {
            var c = validCandidates[index];
            var radius = Math.Max(2, Math.Min(c.Radius1, c.Radius2) / 2);
            var width2 = Math.Max(1, c.Radius2 * 0.2);
            var width1 = Math.Max(1, c.Radius1 * 0.2);
            var dir1 = Direction(c.Angle1);
            var dir2 = Direction(c.Angle2);

            var range = Math.Min(4, radius / 2);
            var step = Math.Min(1, range / 4);
            var steps = (int)Math.Ceiling(range / step);
            var size = steps * 2 + 1;
            var count = size * size;

            var xs = new double[count];
            var ys = new double[count];
            var errors = new double[count];
            for (int sy = -steps; sy <= steps; sy++) {
                var y = c.CenterY + sy * step;
                for (int sx = -steps; sx <= steps; sx++) {
                    var x = c.CenterX + sx * step;
                    // The disc radius is half of radius. The band across dir1 gets the width from
                    // Radius2, and the band across dir2 the width from Radius1.
                    var error = MatchError(radius / 2, width2, dir1, width1, dir2, c.MinIntensity, c.MaxIntensity, x, y);
                    var k = (sy + steps) * size + sx + steps;
                    xs[k] = sx * step;
                    ys[k] = sy * step;
                    errors[k] = error;
                }
            }

            double a, b, cc, d, e, f;
            if (NumericMethods.FitPolynomial(xs, ys, errors, out a, out b, out cc, out d, out e, out f)) {
                // The stationary point of a·x² + b·x·y + cc·y² + d·x + e·y + f, where both partial
                // derivatives vanish. The surface is flat or degenerate when the determinant is
                // near zero, and the center is then kept.
                var det = 4 * a * cc - b * b;
                if (Math.Abs(det) > Epsilon) {
                    var offsetX = (b * e - 2 * cc * d) / det;
                    var offsetY = (b * d - 2 * a * e) / det;
                    c.CenterX += offsetX;
                    c.CenterY += offsetY;
                }
            }
        });
    }

    /// <summary>
    /// Mean absolute difference, weighted by a soft disc around (cx, cy), between the pixels and a
    /// model grey of max - band1·band2·(max - min), rounded and clamped at 0. Returns NaN when no
    /// pixel has weight, for example when the disc lies outside the image.
    /// </summary>
    double MatchError(double radius, double width1, Tuple<double, double> dir1, double width2, Tuple<double, double> dir2,
        byte min, byte max, double cx, double cy) {
        int x1 = Math.Max(0, (int)Math.Floor(cx - radius - 1));
        int x2 = Math.Min(w - 1, (int)Math.Ceiling(cx + radius + 1));
        int y1 = Math.Max(0, (int)Math.Floor(cy - radius - 1));
        int y2 = Math.Min(h - 1, (int)Math.Ceiling(cy + radius + 1));

        double sum = 0;
        double total = 0;
        for (int y = y1; y <= y2; y++) {
            double dy = y - cy;
            for (int x = x1; x <= x2; x++) {
                double dx = x - cx;
                var weight = DiscWeight(radius, dx, dy);
                if (weight > 0) {
                    var band1 = BandWeight(width1, dx, dy, dir1.Item1, dir1.Item2);
                    var band2 = BandWeight(width2, dx, dy, dir2.Item1, dir2.Item2);
                    var expected = (byte)Math.Max(0, (int)Math.Round(max - band1 * band2 * (max - min)));
                    int diff = Math.Abs(filt[y * w + x] - expected);
                    sum += diff * weight;
                    total += weight;
                }
            }
        }
        if (!(total > Epsilon))
            return double.NaN;
        return sum / total;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static double BandWeight(double width, double dx, double dy, double dirX, double dirY) {
        var edge = width / 4;
        return NumericMethods.CubicRoot(LineDistance(dx, dy, dirX, dirY) / edge - width / (2 * edge) + 0.5);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static double DiscWeight(double radius, double dx, double dy) {
        float fx = (float)dx;
        float fy = (float)dy;
        float distance = 1 / NumericMethods.FastInverseSqrt(fx * fx + fy * fy);
        double edge = radius / 8;
        return NumericMethods.CubicRoot(radius / edge - distance / edge + 0.5);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static double LineDistance(double dx, double dy, double dirX, double dirY) {
        double along = dirX * dx + dirY * dy;
        float px = (float)(dx - along * dirX);
        float py = (float)(dy - along * dirY);
        return 1 / NumericMethods.FastInverseSqrt(px * px + py * py);
    }

    /// <summary>
    /// Publishes either an empty 0x0 grid with zero frame index and sample count, or the position
    /// grid. For the position grid, the frame index is set to the number of valid candidates and
    /// the sample count to CellArea's total.
    /// </summary>
    void BuildGrid() {
        if (!ValidCandidates().Any()) {
            var empty = new LookupGrid();
            empty.SetFrameIndex(0);
            empty.SetGrid(new Vector2d[0, 0]);
            empty.SetSampleCount(0);
            SetLookupGrid(empty);
            return;
        }

        var positions = ComputeGridPositions();
        var result = new LookupGrid();
        result.SetFrameIndex(ValidCandidates().Count());
        result.SetGrid(positions);
        result.SetSampleCount(CellArea(positions));
        SetLookupGrid(result);
    }

    /// <summary>
    /// Spans the smallest to largest row and column among valid candidates, shifted so the smallest
    /// lands at 0. Example: rows -2..3 give 6 array rows. Cells with no valid candidate hold
    /// MissingPoint.
    /// </summary>
    Vector2d[,] ComputeGridPositions() {
        int r1 = ValidCandidates().Min(e => e.Row.Value);
        int r2 = ValidCandidates().Max(e => e.Row.Value);
        int c1 = ValidCandidates().Min(e => e.Column.Value);
        int c2 = ValidCandidates().Max(e => e.Column.Value);

        var positions = new Vector2d[r2 - r1 + 1, c2 - c1 + 1];
        for (var r = r1; r <= r2; r++) {
            for (var c = c1; c <= c2; c++) {
                var u = MissingPoint;
                var e = FindCandidate(r, c);
                if (e != null) {
                    u.X = e.CenterX;
                    u.Y = e.CenterY;
                }
                positions[r - r1, c - c1] = u;
            }
        }
        return positions;
    }

    /// <summary>
    /// Half the distance to each present neighbour gives the cell's extent on that side. A missing
    /// side copies its opposite, and an axis missing entirely takes the smaller half-distance of
    /// the other axis. Example: point (100, 100) with only (100, 130) below and (128, 100) to the
    /// right gives (86, 85, 28, 30).
    /// </summary>
    static RectangleF CellRect(Vector2d[,] cells, int r, int c) {
        var p = cells[r, c];
        if (!IsValidPoint(p))
            return RectangleF.Empty;

        int rows = cells.GetLength(0);
        int columns = cells.GetLength(1);

        double top = r > 0 && IsValidPoint(cells[r - 1, c]) ? Math.Abs(p.Y - cells[r - 1, c].Y) / 2 : double.NaN;
        double bottom = r < rows - 1 && IsValidPoint(cells[r + 1, c]) ? Math.Abs(p.Y - cells[r + 1, c].Y) / 2 : double.NaN;
        double left = c > 0 && IsValidPoint(cells[r, c - 1]) ? Math.Abs(p.X - cells[r, c - 1].X) / 2 : double.NaN;
        double right = c < columns - 1 && IsValidPoint(cells[r, c + 1]) ? Math.Abs(p.X - cells[r, c + 1].X) / 2 : double.NaN;

        if (double.IsNaN(top) && double.IsNaN(bottom) && double.IsNaN(left) && double.IsNaN(right))
            return RectangleF.Empty;

        if (double.IsNaN(top) && !double.IsNaN(bottom))
            top = bottom;
        if (!double.IsNaN(top) && double.IsNaN(bottom))
            bottom = top;
        if (double.IsNaN(left) && !double.IsNaN(right))
            left = right;
        if (!double.IsNaN(left) && double.IsNaN(right))
            right = left;
        if (double.IsNaN(left) && !double.IsNaN(top))
            left = right = Math.Min(top, bottom);
        if (!double.IsNaN(left) && double.IsNaN(top))
            top = bottom = Math.Min(left, right);

        return new RectangleF((float)(p.X - left), (float)(p.Y - top), (float)(left + right), (float)(top + bottom));
    }

    /// <summary>
    /// Sums the areas of all non-empty cell rectangles in float and rounds once.
    /// </summary>
    static int CellArea(Vector2d[,] cells) {
        float area = 0f;
        int rows = cells.GetLength(0);
        int columns = cells.GetLength(1);
        for (int r = 0; r < rows; r++) {
            for (int c = 0; c < columns; c++) {
                var rect = CellRect(cells, r, c);
                if (!rect.IsEmpty)
                    area += rect.Width * rect.Height;
            }
        }
        return (int)Math.Round((double)area);
    }

    /// <summary>
    /// Ellipse whose two angles were fitted. Row and Column stay null until the flood fill reaches
    /// it, and IsValid needs both plus no rejection.
    /// </summary>
    private sealed class EllipseCandidate
    {
        /// <summary>
        /// Label of the segment the ellipse came from.
        /// </summary>
        public int Id;
        public double CenterX;
        public double CenterY;
        /// <summary>
        /// Darkest and brightest grey inside the disc used in FindCandidates; they differ by more
        /// than 2.
        /// </summary>
        public byte MinIntensity;
        public byte MaxIntensity;
        /// <summary>
        /// Degrees; at creation Angle1 is the direction nearer horizontal.
        /// </summary>
        public double Angle1;
        public double Angle2;
        /// <summary>
        /// Ellipse radius along Angle1 and Angle2, from RadiusAlong.
        /// </summary>
        public double Radius1;
        public double Radius2;
        public int? Row;
        public int? Column;
        public bool Rejected;

        public bool IsValid() => Row.HasValue && Column.HasValue && !Rejected;
    }

    /// <summary>
    /// Moment fit of one segment: perpendicular unit axis directions A and B with their radii; A is
    /// not always the longer axis.
    /// </summary>
    private sealed class EllipseModel
    {
        public int Label;
        public double CenterX;
        public double CenterY;
        public double RadiusA;
        public double DirectionAX;
        public double DirectionAY;
        public double RadiusB;
        public double DirectionBX;
        public double DirectionBY;
    }

    /// <summary>
    /// Pixel count, bounding box and position sums of one component. LabelComponents stores x in
    /// the Row fields and y in the Column fields, and the long sums hold Σx, Σy, Σx², Σy² and Σxy.
    /// </summary>
    private sealed class LabelStatistics
    {
        public int Label;
        public int Count;
        public int MinRow;
        public int MaxRow;
        public int MinColumn;
        public int MaxColumn;
        public long SumRow;
        public long SumColumn;
        public long SumRowSquared;
        public long SumColumnSquared;
        public long SumRowColumn;
    }
}
