/*
 * Turns one sensor's calibration statistics into display strings and a quality grade, all computed
 * once in the constructor, so the properties only return stored values.
 */
using System;
using Views;
using zensaNix;

namespace cymeRo.CameraCalibration.ViewModel
{
    /// <summary>
    /// Statistics view model for one depth sensor
    /// </summary>
    class CalibrationStatisticsItemViewModel : ViewModelBase
    {
        private readonly string name;
        private readonly string mean;
        private readonly string misdetects;
        private readonly QualityGrade quality;

        public CalibrationStatisticsItemViewModel(string name, CameraIntrinsics stat)
        {
            this.name = name;
            // Two decimals, so 0.456 shows as "0.46".
            this.mean = stat.GetMeanError().ToString("0.00");
            this.misdetects = stat.GetRejectedCount().ToString();
            this.quality = GetQuality(stat);
        }

        public string Name { get { return name; } }

        /// <summary>
        /// Reprojection error in mean points pixels.
        /// </summary>
        public string ReprojectionError { get { return mean; } }

        public string Misdetects { get { return misdetects; } }

        public QualityGrade Quality { get { return quality; } }

        public string QualityLabel { get { return Quality.ToString(); } }

        private static QualityGrade GetQuality(CameraIntrinsics stat)
        {
            // The grade is the worse of two scores, one for mean error and one for rejection rate.
            // For example, a mean of 0.4 scores 300 and 10 rejected of 100 observations scores
            // 200, giving (QualityGrade)200.
            int scoreByMean = stat.GetMeanError() <= 0.5 ? 300 : stat.GetMeanError() <= 1.5 ? 200 : 100;
            // Zero observations gives NaN or infinity, and both fall through to 100.
            double failureRate = (double)stat.GetRejectedCount() / stat.GetObservationCount();
            int scoreByFailureRate =
                failureRate <= 0.07 ? 300 :
                failureRate <= 0.14 ? 200 :
                100;
            return (QualityGrade)Math.Min(scoreByMean, scoreByFailureRate);
        }
    }
}
