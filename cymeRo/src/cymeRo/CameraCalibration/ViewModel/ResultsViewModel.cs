/*
 * Shows a calibration result for a chosen frame and saves it. DisplayedFrame, CalibrationResult
 * and Scale each rebuild the two preview bitmaps through UpdateBitmaps when they change. A change
 * to CalibrationResult or Scale also refreshes both disable reasons and re-evaluates the save and
 * show commands. When a result exists, the distorted preview is the frame with the distortion grid
 * plotted on it. The undistorted preview is rendered through CameraUndistorter into a bitmap that
 * is reused while its size and format still match. Saving writes the result and scale as JSON to a
 * file the user picks.
 */
using System;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using cytaRia;
using zalleLixMath;
using zensaNix;

namespace cymeRo.CameraCalibration.ViewModel;

internal class ResultsViewModel : ViewModelBase
{
    private DelegateCommand saveCommand;
    private DelegateCommand showResultsCommand;
    private FrameViewModel? displayedFrame;
    private CameraIntrinsics2? calibrationResult;
    private CalibrationStatisticsViewModel statistics;
    /// <summary>
    /// The starting scale 0.85 lies inside the 0.1 to 10 range that SaveDisableReason accepts.
    /// </summary>
    private double scale = 0.85;
    private BitmapSource distortedBitmap;
    private BitmapSource undistortedBitmap;

    public ResultsViewModel()
    {
        saveCommand = new DelegateCommand(Save, CanSave);
        showResultsCommand = new DelegateCommand(ShowResults, CanShowResults);
    }

    public ICommand SaveCommand => saveCommand;

    /// <summary>
    /// Null means saving is allowed; otherwise the first failing condition's text is returned. Both
    /// scale bounds are inclusive, so exactly 0.1 and 10.0 pass.
    /// </summary>
    public string? SaveDisableReason
    {
        get
        {
            if (CalibrationResult == null)
                return Text.MailStatisticsOptionErrorNotCalculated;

            if (Scale < 0.1 || 10.0 < Scale)
                return Text.ScaleBetween0AndBetween10;

            return null;
        }
    }

    public ICommand ShowResultsCommand => showResultsCommand;

    public string? ShowResultsDisableReason
    {
        get
        {
            if (CalibrationResult != null)
                return null;

            return Text.MailStatisticsOptionErrorNotCalculated;
        }
    }

    public FrameViewModel? DisplayedFrame
    {
        get => displayedFrame;
        set
        {
            // The bitmaps are rebuilt only when the frame reference actually changes.
            if (SetPropertyValue(value, ref displayedFrame, nameof(DisplayedFrame), nameof(IsDisplayingFrame)))
                UpdateBitmaps();
        }
    }

    public bool IsDisplayingFrame => DisplayedFrame != null;

    public CameraIntrinsics2? CalibrationResult
    {
        get => calibrationResult;
        set
        {
            if (SetPropertyValue(value, ref calibrationResult, nameof(CalibrationResult)))
                UpdateBitmapsAndInvalidateCommands();
        }
    }
 
    public double Scale
    {
        get => scale;
        set
        {
            // An out-of-range scale is still stored and still used for the previews; it only
            // disables saving.
            if (SetPropertyValue(value, ref scale, nameof(Scale)))
                UpdateBitmapsAndInvalidateCommands();
        }
    }

    /// <summary>
    /// Unlike the properties above, setting this triggers no bitmap update.
    /// </summary>
    public CalibrationStatisticsViewModel? CalibrationStatistics
    {
        get => statistics;
        set => SetPropertyValue(value, ref statistics, nameof(CalibrationStatistics));
    }

    public BitmapSource? DistortedBitmap
    {
        get => distortedBitmap;
        set => SetPropertyValue(value, ref distortedBitmap, nameof(DistortedBitmap));
    }
    public BitmapSource? UndistortedBitmap
    {
        get => undistortedBitmap;
        set => SetPropertyValue(value, ref undistortedBitmap, nameof(UndistortedBitmap));
    }

    private void UpdateBitmapsAndInvalidateCommands()
    {
        UpdateBitmaps();
        // Both reasons are computed properties, so bindings learn of changes only through this
        // explicit notification.
        OnPropertiesChanged(nameof(SaveDisableReason), nameof(ShowResultsDisableReason));
        saveCommand.InvalidateCanExecute();
        showResultsCommand.InvalidateCanExecute();
    }

    private void UpdateBitmaps()
    {
        // No frame clears both previews. Without a result, the raw frame is shown and there is no
        // undistorted image.
        if (DisplayedFrame == null)
        {
            DistortedBitmap = null;
            UndistortedBitmap = null;
            return;
        }

        if (CalibrationResult == null)
        {
            DistortedBitmap = DisplayedFrame.BitmapBgr24;
            UndistortedBitmap = null;
            return;
        }

        // The distorted preview is set first. CreateUndistortedBitmap reads the current
        // UndistortedBitmap to decide whether its buffer can be reused.
        DistortedBitmap = CreateDistortedBitmap();
        UndistortedBitmap = CreateUndistortedBitmap();
    }

    private WriteableBitmap CreateDistortedBitmap()
    {
        var sourceBitmap = new WriteableBitmap(DisplayedFrame.BitmapBgr24);
        var transform = new CameraUndistorter(CalibrationResult);

        // The same Scale is given to both transforms so the two previews match.
        transform.Scale = Scale;

        sourceBitmap.Lock();
        
        var source = sourceBitmap.BackBuffer;
        int sourceStride = sourceBitmap.BackBufferStride;

        var fill = new CameraUndistorter.RenderOptions
        {
            BorderBlue = 0xFE
        };

        // Draws straight into the copied frame's locked back buffer, so the displayed frame itself
        // is left untouched.
        transform.PlotDistortedGrid(source, sourceStride, fill, 3.0);

        sourceBitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, sourceBitmap.PixelWidth, sourceBitmap.PixelHeight));
        sourceBitmap.Unlock();
        return sourceBitmap;
    }

    private WriteableBitmap CreateUndistortedBitmap()
    {
        // Reuses the previous undistorted bitmap as the render target when it has the frame's size
        // and format. Otherwise, including when there is none, a new one is allocated.
        var backgroundBitmap = UndistortedBitmap as WriteableBitmap;
        var sourceImage = new WriteableBitmap(DisplayedFrame.BitmapBgr24);
        var destinationImage = backgroundBitmap;

        if (!AreBitmapsCompatible(sourceImage, destinationImage))
        {
            destinationImage = new WriteableBitmap(
                sourceImage.PixelWidth, sourceImage.PixelHeight,
                sourceImage.DpiX, sourceImage.DpiY,
                sourceImage.Format, sourceImage.Palette);
        }

        var transform = new CameraUndistorter(CalibrationResult)
        {
            Scale = Scale,
        };

        var fill = new CameraUndistorter.RenderOptions();
        // The background is prepared before RenderUndistorted writes into the destination buffer.
        transform.FillUndistortedBackground(fill);

        var renderer = transform;

        sourceImage.Lock();
        destinationImage.Lock();
        try
        {
            renderer.RenderUndistorted(
                sourceImage.BackBuffer,
                sourceImage.BackBufferStride,
                destinationImage.BackBuffer,
                destinationImage.BackBufferStride);

            // Marks the whole destination dirty, because a reused bitmap is already displayed and
            // must be redrawn with the new pixels.
            destinationImage.AddDirtyRect(new System.Windows.Int32Rect(0, 0, destinationImage.PixelWidth, destinationImage.PixelHeight));
        }
        finally
        {
            sourceImage.Unlock();
            destinationImage.Unlock();
        }

        return destinationImage;
    }

    private static bool AreBitmapsCompatible(BitmapSource bitmap1, BitmapSource bitmap2)
    {
        // Null counts as incompatible, which forces a fresh allocation.
        if (bitmap1 == null || bitmap2 == null)
            return false;

        return
            bitmap1.PixelWidth == bitmap2.PixelWidth &&
            bitmap1.PixelHeight == bitmap2.PixelHeight &&
            bitmap1.Format == bitmap2.Format;
    }
 
    private bool CanSave() => SaveDisableReason == null;

    private void Save()
    {
        // In case this is somehow invoked when it should not have been.
        if (!CanSave()) return;

        var dialogs = ServiceLocator.GetRequiredService<IDialogService>();
        // A null result means the dialog gave no file, and then nothing is written.
        var dialogResult = dialogs.CreatePrompt(Text.SelectCalibrationDataFileToSaveTo, null, CameraParameters.FileType.FileDialogFilter);

        if (dialogResult != null)
            SaveAs(dialogResult.FileName);
    }

    private void SaveAs(string filePathName)
    {
        var indicator = ServiceLocator.GetRequiredService<IDialogService>();
        
        try
        {
            // The busy scope sits inside the try, so it has ended before any error is reported.
            using (indicator.BeginBusy())
            {
                // Stores the scale with the intrinsics, so a saved file records the scale that was
                // in effect.
                var data = new CameraParameters(CalibrationResult, Scale);
                var json = data.ToJsonString();
                File.WriteAllText(filePathName, json);
            }
        }
        catch (Exception err)
        {
            // Any failure in serialising or writing the file is caught and shown with the
            // exception's message.
            indicator.MoveFile(Text.FileHandleFailed, err.Message);
        }
    }

    private bool CanShowResults() => ShowResultsDisableReason == null;

    private void ShowResults()
    {
        // In case this is somehow invoked when it should not have been.
        if (!CanShowResults()) return;

        // Clearing the frame makes UpdateBitmaps set both previews to null and IsDisplayingFrame
        // to false.
        DisplayedFrame = null;
    }
}
