/*
 * Wraps the overall error statistics and one entry per named frame into item view models for
 * display; both are built once in the constructor and never change afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using zensaNix;

namespace cymeRo.CameraCalibration.ViewModel
{
    internal sealed class CalibrationStatisticsViewModel : ViewModelBase
    {
        private readonly CalibrationStatisticsItemViewModel total;
        private readonly IReadOnlyCollection<CalibrationStatisticsItemViewModel> frames;

        public CalibrationStatisticsViewModel(
            CameraIntrinsics totalStat,
            IReadOnlyDictionary<string, CameraIntrinsics> frameStats)
        {
            this.total = new CalibrationStatisticsItemViewModel("Distance to projection lines", totalStat);
            // Frame entries follow the enumeration order of the given dictionary.
            this.frames = frameStats.Select(i => new CalibrationStatisticsItemViewModel(i.Key, i.Value)).ToArray();
        }

        public CalibrationStatisticsItemViewModel Total { get { return this.total; } }

        public IReadOnlyCollection<CalibrationStatisticsItemViewModel> Frames { get { return this.frames; } }
    }
}
