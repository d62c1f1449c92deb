/*
 * Shows one calibration frame next to its distorted and undistorted renderings and saves the
 * calibration parameters to a JSON file. Setting DisplayedFrame, CalibrationResult or Scale
 * rebuilds both bitmaps from the frame's BGR24 bitmap through Distorter. Changes to the result or
 * the scale also refresh the disable-reason strings and the can-execute state of both commands.
 * Saving needs a result and a scale from 0.1 to 10, and the parameters command only clears the
 * displayed frame.
 */
using cymeRo.CameraCalibration.View;
using zensaNix;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace cymeRo.CameraCalibration.ViewModel
{
    internal class ResultFramesViewModel : ViewModelBase
    {
        /// <summary>
        /// Scratch copy of the source pixels for undistortion, kept between calls; it grows when
        /// too small and never shrinks.
        /// </summary>
        byte[] srcBitmapPixels;
        readonly DelegateCommand saveCommand;
        readonly DelegateCommand showParametersCommand;
        FrameViewModel displayedFrame;
        CalibrationResult calibrationResult;
        BitmapSource distortedBitmap;
        BitmapSource undistortedBitmap;
        /// <summary>
        /// Passed to every Distorter on each rebuild and written into the saved CameraParameters.
        /// </summary>
        double scale = 0.85;

        public ResultFramesViewModel()
        {
            saveCommand = new DelegateCommand(Save, CanSave);
            showParametersCommand = new DelegateCommand(ShowParameters, CanShowParameters);
        }

        public ICommand SaveCommand
        {
            get
            {
                return saveCommand;
            }
        }

        /// <summary>
        /// Returns the first failing condition, or null when saving is allowed; CanSave treats null
        /// as enabled. The range is inclusive, so 0.1 and 10 pass while 0.09 fails.
        /// </summary>
        public string SaveDisableReason
        {
            get
            {
                if (CalibrationResult == null)
                    return nameof(CalibrationResult) + " is null";

                if (Scale < 0.1 || 10 < Scale)
                    return nameof(Scale) + " is undefined";
                
                return null;
            }
        }
 
        public ICommand ShowParametersCommand
        {
            get
            {
                return showParametersCommand;
            }
        }

        public string ShowParametersDisableReason
        {
            get
            {
                if (CalibrationResult != null)
                    return null;
                return nameof(CalibrationResult) + " is null";
            }
        }

        public FrameViewModel DisplayedFrame
        {
            get { return displayedFrame; }
            set
            {
                // Bitmaps are rebuilt only when the setter reports a change; commands are not
                // invalidated here because neither depends on the frame.
                if (SetPropertyValue(value, ref displayedFrame, nameof(IsDisplayingFrame), nameof(CalibrationResult)))
                    UpdateBitmaps();
            }
        }

        public bool IsDisplayingFrame
        {
            get { return DisplayedFrame != null; }
        }

        public CalibrationResult CalibrationResult
        {
            get { return calibrationResult; }
            set
            {
                // A new result changes both disable reasons, so the commands are refreshed as well
                // as the bitmaps.
                if (SetPropertyValue(value, ref calibrationResult, nameof(SaveDisableReason)))
                    UpdateBitmapsAndInvalidateCommands();
            }
        }

        public double Scale
        {
            get { return scale; }
            set
            {
                if (SetPropertyValue(value, ref scale, nameof(SaveDisableReason)))
                    UpdateBitmapsAndInvalidateCommands();
            }
        }

        public BitmapSource DistortedBitmap
        {
            get { return distortedBitmap; }
            set { SetPropertyValue(value, ref distortedBitmap, nameof(DistortedBitmap)); }
        }

        public BitmapSource UndistortedBitmap
        {
            get { return undistortedBitmap; }
            set { SetPropertyValue(value, ref undistortedBitmap, nameof(UndistortedBitmap)); }
        }

        private void UpdateBitmapsAndInvalidateCommands()
        {
            UpdateBitmaps();
            OnPropertiesChanged(nameof(SaveDisableReason), nameof(ShowParametersDisableReason));
            saveCommand.InvalidateCanExecute();
            showParametersCommand.InvalidateCanExecute();
        }

        private void UpdateBitmaps()
        {
            // No frame clears both images; a frame without a result shows the raw frame on the
            // distorted side only.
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

            DistortedBitmap = CreateDistortedBitmap();
            UndistortedBitmap = CreateUndistortedBitmap();
        }

        private WriteableBitmap CreateDistortedBitmap()
        {
            // The copy of the frame is the target: DistortBgrx writes into its back buffer in
            // place, between Lock and Unlock, and the full dirty rect makes WPF redraw the whole
            // image.
            var resultBitmap = new WriteableBitmap(DisplayedFrame.BitmapBgr24);
            var fisheyeDistorter = new Distorter(CalibrationResult);
            fisheyeDistorter.Scale = Scale;

            resultBitmap.Lock();
            var resultBits = resultBitmap.BackBuffer;
            var resultStride = resultBitmap.BackBufferStride;
            var outBackgroundColor = new Distorter.ColorBgrx()
            {
                B = 0,
                G = 0,
                R = 0,
                X = 0xfe
            };
            fisheyeDistorter.DistortBgrx(resultBits, resultStride, outBackgroundColor, 3.0);
            resultBitmap.AddDirtyRect(new Int32Rect(0, 0, resultBitmap.PixelWidth, resultBitmap.PixelHeight));
            resultBitmap.Unlock();

            return resultBitmap;
        }

        private WriteableBitmap CreateUndistortedBitmap()
        {
            var sourceBitmap = new WriteableBitmap(DisplayedFrame.BitmapBgr24);

            // Reuses the previous undistorted bitmap when size and format match, so repeated scale
            // changes do not allocate a new bitmap each time.
            var resultBitmap = UndistortedBitmap as WriteableBitmap;
            if (!AreBitmapsCompatible(sourceBitmap, resultBitmap))
                resultBitmap = new WriteableBitmap(sourceBitmap.PixelWidth, sourceBitmap.PixelHeight, sourceBitmap.DpiX, sourceBitmap.DpiY, sourceBitmap.Format, sourceBitmap.Palette);

            // Sized from the result's stride, e.g. 480 rows with a 1920-byte stride need 921,600
            // bytes.
            int srcBitmapPixelsLength = resultBitmap.PixelHeight * resultBitmap.BackBufferStride;
            if ((srcBitmapPixels?.Length ?? 0) < srcBitmapPixelsLength)
                srcBitmapPixels = new byte[srcBitmapPixelsLength];
            
            // The source is copied with the result's stride, so one stride value describes both
            // buffers passed to Undistort.
            sourceBitmap.CopyPixels(srcBitmapPixels, resultBitmap.BackBufferStride, 0);
            var undistorter = new Distorter(CalibrationResult) { Scale = Scale };
            undistorter.SetOutBackgroundColor(new Distorter.ColorBgrx() { X = 0xfe });

            // Pinned so the garbage collector cannot move the array while its raw address is in
            // use; the handle is freed after the bitmap is unlocked.
            var pixelsPinned = System.Runtime.InteropServices.GCHandle.Alloc(srcBitmapPixels, System.Runtime.InteropServices.GCHandleType.Pinned);
            {
                resultBitmap.Lock();
                undistorter.Undistort(pixelsPinned.AddrOfPinnedObject(), resultBitmap.BackBufferStride, resultBitmap.BackBuffer, resultBitmap.BackBufferStride);
                resultBitmap.AddDirtyRect(new Int32Rect(0, 0, resultBitmap.PixelWidth, resultBitmap.PixelHeight));
                resultBitmap.Unlock();
                pixelsPinned.Free();
            }

            return resultBitmap;
        }

        /// <summary>
        /// A null bitmap counts as incompatible, which forces a fresh allocation on the first
        /// undistortion.
        /// </summary>
        private static bool AreBitmapsCompatible(BitmapSource bitmap1, BitmapSource bitmap2)
        {
            if (bitmap1 == null || bitmap2 == null)
                return false;

            if (bitmap1.PixelWidth == bitmap2.PixelWidth &&
                bitmap1.PixelHeight == bitmap2.PixelHeight &&
                bitmap1.Format == bitmap2.Format)
                return true;

            return false;
        }

        private bool CanSave()
        {
            return SaveDisableReason == null;
        }

        private void Save()
        {
            // Repeats the CanExecute check because Execute can be invoked directly.
            if (!CanSave())
                return;

            var fileDialogService = cytaRia.ServiceLocator.GetRequiredService<IFileDialogService>();
            var filePathNameInfo = fileDialogService.ShowSaveFileDialog(nameof(ResultFramesViewModel), null, CameraParameters.FileType.FileDialogFilter);

            // A null result means the dialog was cancelled, so nothing is written.
            if (filePathNameInfo == null)
                return;

            SaveAs(filePathNameInfo.FileName);
        }

        private void SaveAs(string filePathName)
        {
            var fileDialogService = cytaRia.ServiceLocator.GetRequiredService<IFileDialogService>();
            try
            {
                // Any failure while building the JSON or writing the file is caught and shown as
                // an error dialog with the exception message instead of propagating.
                using (fileDialogService.CreateActiveChildWindow())
                {
                    var cameraParameters = new CameraParameters(CalibrationResult, Scale);
                    var jsonString = cameraParameters.ToJsonString();
                    File.WriteAllText(filePathName, jsonString);
                }
            }
            catch (System.Exception ex)
            {
                fileDialogService.ShowErrorDialog(nameof(ResultFramesViewModel), ex.Message);
            }
        }

        private bool CanShowParameters()
        {
            return ShowParametersDisableReason == null;
        }

        private void ShowParameters()
        {
            if (!CanShowParameters())
                return;

            // Clearing the frame empties both bitmaps through UpdateBitmaps and makes
            // IsDisplayingFrame false.
            DisplayedFrame = null;
        }
    }
}
