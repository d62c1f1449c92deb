/*
 * Drives a camera calibration run from a live collection of frames: it exposes solver settings as
 * bindable properties, turns them into RecorderOptions, and runs the solver on a thread-pool
 * thread before publishing the result, statistics and scale. It watches the collection's Count and
 * each frame's HasMarkersDetectionQuality to recompute whether the run command may execute.
 * Dispose detaches the handlers added in the constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using cytaRia;
using zensaNix;

namespace cymeRo.CameraCalibration.ViewModel
{
    internal class CalibrationRunnerViewModel : ViewModelBase, IDisposable
    {
        private readonly ReadOnlyObservableCollection<FrameViewModel> frames;
        private readonly AsyncDelegateCommand runCalibrationCommand;

        private int initialDiagonalFov = 75;
        private int numberOfCoefficients = 4;
        private bool determinePixelAspectRatio;
        private bool determinePixelShear;
        private CameraIntrinsics2 result;
        private CalibrationStatisticsViewModel statistics;
        /// <summary>
        /// Stays 1.0 when a run produces no result.
        /// </summary>
        private double optimalScale = 1.0;

        public CalibrationRunnerViewModel(ReadOnlyObservableCollection<FrameViewModel> frames)
        {
            // ReadOnlyObservableCollection exposes PropertyChanged publicly only through
            // INotifyPropertyChanged, hence the cast below; handlers are attached before the
            // command is built so Count changes are tracked from the start.
            this.frames = frames;
            ((INotifyPropertyChanged)this.frames).PropertyChanged += frames_PropertyChanged;
            SubscribeToFrames();
            this.runCalibrationCommand = new AsyncDelegateCommand(RunCalibrationAsync, CanRunCalibration, false);
        }

        public void Dispose()
        {
            ((INotifyPropertyChanged)this.frames).PropertyChanged -= frames_PropertyChanged;
            UnsubscribeFromFrames();
        }

        public ICommand RunCalibrationCommand { get { return this.runCalibrationCommand; } }

        /// <summary>
        /// Returns the first failing precondition as a message, or null when a run is allowed; the
        /// checks run in order, so with two frames the frame-count message wins even if marker
        /// detection failed.
        /// </summary>
        public string RunCalibrationDisableReason
        {
            get
            {
                if (this.frames.Count < 3)
                {
                    return "Minimal three frames are required";
                }

                if (this.frames.Any(f => !f.HasMarkersDetectionQuality))
                {
                    return "0 contact sheet markers were detected so far";
                }

                if (this.frames.Any(f => f.MarkersDetectionQuality == Views.QualityGrade.Failed))
                {
                    return "Failed to detect marker pixel coordinates for some frames";
                }

                return null;
            }
        }

        public event EventHandler CalibrationCompleted;

        public int InitialDiagonalFov
        {
            get { return this.initialDiagonalFov; }
            set { SetPropertyValue(value, ref this.initialDiagonalFov); }
        }

        public int NumberOfCoefficients
        {
            get { return this.numberOfCoefficients; }
            set { SetPropertyValue(value, ref this.numberOfCoefficients); }
        }

        public bool DeterminePixelAspectRatio
        {
            get { return this.determinePixelAspectRatio; }
            set { SetPropertyValue(value, ref this.determinePixelAspectRatio); }
        }

        public bool DeterminePixelShear
        {
            get { return this.determinePixelShear; }
            set { SetPropertyValue(value, ref this.determinePixelShear); }
        }

        public CameraIntrinsics2 Result
        {
            get { return this.result; }
            private set { SetPropertyValue(value, ref this.result); }
        }

        public CalibrationStatisticsViewModel Statistics
        {
            get { return this.statistics; }
            private set { SetPropertyValue(value, ref this.statistics); }
        }

        public double OptimalScale
        {
            get { return this.optimalScale; }
            private set { SetPropertyValue(value, ref this.optimalScale); }
        }

        /// <summary>
        /// Ties the command's enablement to the same checks whose message is shown, so the two
        /// cannot disagree.
        /// </summary>
        private bool CanRunCalibration()
        {
            return RunCalibrationDisableReason == null;
        }

        private async Task RunCalibrationAsync()
        {
            // The busy scope ends before CalibrationCompleted is raised, so listeners see the UI
            // no longer busy.
            using (ServiceLocator.GetRequiredService<IDialogService>().BeginBusy())
            {
                var options = new RecorderOptions();
                // Coefficients are enabled cumulatively: NumberOfCoefficients 2 turns on K1 and K2
                // and leaves K3 and K4 off; 0 enables none, and values above 4 act like 4.
                options.SetCalibrateK1(this.NumberOfCoefficients >= 1);
                options.SetCalibrateK2(this.NumberOfCoefficients >= 2);
                options.SetCalibrateK3(this.NumberOfCoefficients >= 3);
                options.SetCalibrateK4(this.NumberOfCoefficients >= 4);
                options.SetInitialDiagonalFieldOfView(this.InitialDiagonalFov);
                options.SetCalibrateAspect(this.DeterminePixelAspectRatio);
                options.SetCalibrateShear(this.DeterminePixelShear);
                // Builds the solver input from each frame's name, pixel size and markers on the
                // current thread, before the background run.
                var calibrationFrames = this.frames.Select(f => new ImageGrid(
                    "Frame #" + f.DisplayedIndex,
                    f.BitmapBgr24.PixelWidth,
                    f.BitmapBgr24.PixelHeight,
                    f.Markers)).ToArray();

                (var result, var statistics, var optimalScale) = await Task.Run(() => RunSolver(options, calibrationFrames));
                // Assigned after the await returns; a null result means calibration failed, in
                // which case the statistics are cleared and a beep is the only signal.
                this.Result = result;
                this.OptimalScale = optimalScale;
                if (result != null)
                {
                    // Per-frame errors are read from the same ImageGrid objects that were passed
                    // to the solver; ToDictionary throws if two frames share a name.
                    this.Statistics = new CalibrationStatisticsViewModel(
                        statistics, calibrationFrames.ToDictionary(f => f.GetName(), f => f.GetErrorStatistics()));
                }
                else
                {
                    this.Statistics = null;
                    Console.Beep();
                }
            }

            // Raised whether or not calibration produced a result, but not reached if an exception
            // escapes the run.
            this.CalibrationCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the intrinsics, the solver's statistics, and a scale found from the result, or
        /// 1.0 as the scale when there is no result.
        /// </summary>
        private static (CameraIntrinsics2, CameraIntrinsics, double) RunSolver(
            RecorderOptions options, ImageGrid[] frames)
        {
            var solver = new CalibrationService(options);
            var result = solver.Calibrate(frames, out var statistics);
            var optimalScale = result != null ? new CalibrationScaler(result).FindThreshold() : 1.0;
            return (result, statistics, optimalScale);
        }

        private void frames_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A Count change means frames were added or removed, so handlers are removed from the
            // current frames and attached again, keeping a frame that is already in the list from
            // getting a second handler.
            if (e.PropertyName == nameof(ReadOnlyObservableCollection<FrameViewModel>.Count))
            {
                UnsubscribeFromFrames();
                SubscribeToFrames();
                UpdateRunCalibrationDisableReason();
            }
        }

        private void frame_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FrameViewModel.HasMarkersDetectionQuality))
            {
                UpdateRunCalibrationDisableReason();
            }
        }

        private void SubscribeToFrames()
        {
            foreach (var frame in this.frames)
            {
                frame.PropertyChanged += frame_PropertyChanged;
            }
        }

        private void UnsubscribeFromFrames()
        {
            foreach (var frame in this.frames)
            {
                frame.PropertyChanged -= frame_PropertyChanged;
            }
        }

        /// <summary>
        /// Notifies bindings of the new message and asks the command to re-query CanRunCalibration.
        /// </summary>
        private void UpdateRunCalibrationDisableReason()
        {
            OnPropertyChanged(nameof(RunCalibrationDisableReason));
            this.runCalibrationCommand.InvalidateCanExecute();
        }
    }
}
