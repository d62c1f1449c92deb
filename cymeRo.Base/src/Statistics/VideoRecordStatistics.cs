using System.Collections.Generic;
using System.Linq;
using zalleLixMath;

namespace cymeRo.Base.Statistics
{
    /// <summary>
    /// Aggregated statistics of one recording. Primary and secondary lists hold per-stream
    /// statistics, GlobalStatistics combines all of them, and the sync deltas summarize timing
    /// spread between models.
    /// </summary>
    public class VideoRecordStatistics
    {
        #region properties

        /// <summary>
        /// Global statistics that are combination of statistics from all sources from <see>PrimaryStatistics</see> and <see>SecondaryStatistics</see>.
        /// </summary>
        public IVideoRecordItemStatistics GlobalStatistics { get; set; }

        /// <summary>
        /// Names of models which are used in device, can be of size from 1 to 3.
        /// </summary>
        public IReadOnlyList<string> ModelNames { get; set; }

        /// <summary>
        /// Statistics from primary model streams.
        /// </summary>
        public IReadOnlyList<IVideoRecordItemStatistics> PrimaryStatistics { get; set; }

        /// <summary>
        /// Statistics from secondary model streams (if they exist).
        /// </summary>
        public IReadOnlyList<IVideoRecordItemStatistics> SecondaryStatistics { get; set; }

        /// <summary>
        /// Statistics of sync delta for all primary models.
        /// </summary>
        public StatisticalValue PrimarySyncDelta { get; set; }

        /// <summary>
        /// Statistics of sync delta for all secondary models (if they exist).
        /// </summary>
        public StatisticalValue SecondarySyncDelta { get; set; }

        #endregion
    }
}
