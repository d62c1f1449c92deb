/*
 * Runs marker detection on one captured calibration frame and exposes the results for binding: the
 * detected grid, a quality grade and an overlay image. DetectMarkersAsync copies the frame's
 * pixels into a WriteableBitmap and locks it. It then hands the raw back buffer to a thread-pool
 * call. That call runs the EllipseDetector pipeline, grades the result and draws the overlay into
 * the same buffer. The grade is the worse of two sub-grades, one from the marker count and one
 * from the share of the image area covered.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using cytaRia;
using zalleLixMath;
using zensaNix;
using Views;

namespace cymeRo.CameraCalibration.ViewModel;

internal class FrameViewModel : ViewModelBase
{
    private readonly int _index;
    /// <summary>
    /// Holds the frame as passed in, checked to be Bgr24. It is only read, and detection draws on a
    /// copy, so it stays unmarked.
    /// </summary>
    private readonly BitmapSource _bitmapRgb24;

    /// <summary>
    /// Null until DetectMarkersAsync has completed once. Markers reads its grid lazily from here.
    /// </summary>
    private LookupGrid? markersDetectionResult;
    private QualityGrade? markersDetectionQuality;
    private BitmapSource? markersOverlayImage;

    private static readonly TraceWriter _trace = new(typeof(FrameViewModel));

    public FrameViewModel(int index, BitmapSource bitmapBgr24)
    {
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
        if (bitmapBgr24 == null) throw new ArgumentNullException(nameof(bitmapBgr24));
        if (bitmapBgr24.Format != PixelFormats.Bgr24) throw new ArgumentOutOfRangeException(nameof(bitmapBgr24));

        _index = index;
        _bitmapRgb24 = bitmapBgr24;
    }

    public int Index => _index;

    /// <summary>
    /// One-based for display, so index 0 shows as "1".
    /// </summary>
    public string DisplayedIndex => (Index + 1).ToString();

    public BitmapSource BitmapBgr24 => _bitmapRgb24;

    /// <summary>
    /// Null before detection. Being computed, it gets no change notification of its own, so
    /// DetectMarkersAsync raises one explicitly.
    /// </summary>
    public Vector2d[,]? Markers => markersDetectionResult?.GetGrid();

    public QualityGrade? MarkersDetectionQuality
    {
        get => markersDetectionQuality;
        // Also notifies the two derived properties, whose values depend entirely on this one.
        private set => SetPropertyValue(value, ref markersDetectionQuality, nameof(MarkersDetectionQuality), nameof(HasMarkersDetectionQuality), nameof(MarkersDetectionQualityLabel));
    }

    public bool HasMarkersDetectionQuality => MarkersDetectionQuality.HasValue;
    public string? MarkersDetectionQualityLabel => MarkersDetectionQuality.ToString();

    public BitmapSource MarkersOverlayImage
    {
        get => markersOverlayImage;
        private set => SetPropertyValue(value, ref markersOverlayImage, nameof(MarkersOverlayImage));
    }

    public async Task DetectMarkersAsync()
    {
        var indicatorService = ServiceLocator.GetRequiredService<IDialogService>();
        using (indicatorService.BeginBusy())
        {
            // Copies the frame's pixels so the overlay can be drawn without changing BitmapBgr24.
            var bitmapRgb24 = new WriteableBitmap(BitmapBgr24);
            // The lock is held across the await so the back-buffer pointer stays valid while the
            // thread-pool code reads and writes it. The finally releases it even if detection
            // throws.
            bitmapRgb24.Lock();
            try
            {
                var (backBuffer, width, height, stride) = (
                    bitmapRgb24.BackBuffer,
                    bitmapRgb24.PixelWidth,
                    bitmapRgb24.PixelHeight,
                    bitmapRgb24.BackBufferStride);

                // Detection could be costly, so we do it on the thread pool.
                var (result, qualityDto) = await Task.Run(() => DetectMarkers(backBuffer, width, height, stride));
                var quality = new QualityGrade?(qualityDto);

                this.markersDetectionResult = result;
                MarkersDetectionQuality = quality;
                OnPropertyChanged(nameof(Markers));

                // Pixels were written directly into the back buffer, so the whole image is marked
                // dirty for WPF to refresh it.
                bitmapRgb24.AddDirtyRect(new System.Windows.Int32Rect(0, 0, width, height));
                MarkersOverlayImage = bitmapRgb24;
            }
            finally
            {
                bitmapRgb24.Unlock();
            }
        }
    }

    private static (LookupGrid Result, QualityGrade Quality) DetectMarkers(
        IntPtr imageBytes,
        int width,
        int height,
        int stride)
    {
        var detector = new EllipseDetector(imageBytes, width, height, stride);
        detector.RunPipeline();

        // Integer arithmetic: with a CellSizeMin() * CellSizeMax() product of 40 and 30 markers
        // found, this logs 30*100/40 = 75%.
        _trace.Information($"Detected {detector.Grid().GetFrameIndex()} markers. {detector.Grid().GetFrameIndex() * 100 / (EllipseDetector.CellSizeMin() * EllipseDetector.CellSizeMax())}%" +
            $" of markers, {detector.Grid().GetSampleCount()} pixels, {detector.Grid().GetSampleCount() * 100 / (detector.Width() * detector.Height())}% area covered");
            
        // Grading runs before the overlay is drawn into the same buffer and reads only the
        // detector's grid counts and image size.
        var quality = EvaluateMarkersDetectionQuality(detector);

        detector.RenderOverlay(imageBytes, width, height, stride);

        return (detector.Grid(), quality);
    }

    private static QualityGrade EvaluateMarkersDetectionQuality(EllipseDetector detector)
    {
        var qualityMarkers = GetQualityFromMarkerCount(detector.Grid().GetFrameIndex());
        var qualityArea = GetQualityFromImageAreaCovered(detector.Grid().GetSampleCount(), detector.Width() * detector.Height());

        // Takes whichever grade has the lower numeric value, so one Failed sub-grade fails the
        // frame.
        return (QualityGrade)Math.Min((int)qualityMarkers, (int)qualityArea);
    }

    private static QualityGrade GetQualityFromMarkerCount(int count)
    {
        var totalMarkers = EllipseDetector.CellSizeMin() * EllipseDetector.CellSizeMax();

        // With a product of 40, 30 or more markers give Perfect, 20 to 29 give Good, and fewer
        // give Failed.
        if (count >= (0.75) * totalMarkers)
            return QualityGrade.Perfect;

        if (count >= (0.5) * totalMarkers)
            return QualityGrade.Good;

        return QualityGrade.Failed;
    }

    private static QualityGrade GetQualityFromImageAreaCovered(int coveredArea, int totalArea)
    {
        // Covered pixels as a fraction of all pixels. For example, 550,000 of 1,000,000 gives
        // 0.55, which is Good.
        var filledArea = coveredArea / (double)totalArea;

        if (filledArea >= 0.70)
            return QualityGrade.Perfect;

        if (filledArea >= 0.40)
            return QualityGrade.Good;

        return QualityGrade.Failed;
    }
}
