using System;
using System.Collections.Generic;
using System.Linq;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;
using zalleLixMath;
using System.Collections;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// Video record statistics view model.
    /// </summary>
    class VideoRecordStatisticsViewModel
    {
        #region Fields

        /// <summary>
        /// Items describing. Contains first primary channel, than all secondary channels in the same order.
        /// </summary>
        readonly ItemViewModel[] items;

        /// <summary>
        /// Depth frames synchronization delta.
        /// </summary>
        readonly string depthSyncDelta;

        /// <summary>
        /// Has depth channel.
        /// </summary>
        readonly bool hasDepth;

        /// <summary>
        /// Color frames synchronization delta.
        /// </summary>
        readonly string colorSyncDelta;

        /// <summary>
        /// Has color channel.
        /// </summary>
        readonly bool hasColor;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoRecordStatisticsViewModel"/> class.
        /// </summary>
        /// <param name="statistics">The statistics.</param>
        /// <param name="videoSourceNames">Video sources names.</param>
        /// <param name="videoMode">The video mode.</param>
        VideoRecordStatisticsViewModel(VideoRecordStatistics statistics, string[] videoSourceNames, VideoMode videoMode)
        {
            // ToArray runs the lazy generator once, here, so a bad source-name count or statistics
            // count throws during construction rather than later when Items is enumerated.
            items = GenerateItems(statistics, videoSourceNames, videoMode).ToArray();
            hasDepth = GetHasChannel(videoMode, true);
            if (hasDepth)
            {
                // The sync delta is computed only for a kind the mode actually carries, so the
                // field stays null when that channel kind is absent.
                depthSyncDelta = GetSyncDelta(statistics, videoMode, true);
            }
            hasColor = GetHasChannel(videoMode, false);
            if (hasColor)
            {
                colorSyncDelta = GetSyncDelta(statistics, videoMode, false);
            }
        }

        
        /// <summary>
        /// Конструктор для пустой статистики
        /// </summary>
        /// <param name="videoMode">The video mode.</param>
        VideoRecordStatisticsViewModel(VideoMode videoMode)
        {
            // An empty summary has no rows, but it still reports which channels the mode carries.
            // Both deltas get the same placeholder text, regardless of which channels are present.
            items = new ItemViewModel[0];
            hasDepth = GetHasChannel(videoMode, true);
            depthSyncDelta = LocalizedStrings3.LocalizedText090();
            hasColor = GetHasChannel(videoMode, false);
            colorSyncDelta = LocalizedStrings3.LocalizedText090();
        }

        #endregion

        #region Public static methods

        /// <summary>
        /// Converts video record statistics to view model.
        /// </summary>
        /// <param name="statistics">The statistics.</param>
        /// <param name="videoSourceNames">Video sources names.</param>
        /// <param name="videoMode">The video mode.</param>
        public static VideoRecordStatisticsViewModel FromStatistics(VideoRecordStatistics statistics, string[] videoSourceNames, VideoMode videoMode)
        {
            return new VideoRecordStatisticsViewModel(statistics, videoSourceNames, videoMode);
        }

        /// <summary>
        /// Генерация статистики
        /// </summary>
        /// <param name="videoMode">The video mode.</param>
        public static VideoRecordStatisticsViewModel CreateEmpty(VideoMode videoMode)
        {
            return new VideoRecordStatisticsViewModel(videoMode);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the items. Contains first primary channel, than all secondary channels.
        /// </summary>
        public IEnumerable<ItemViewModel> Items
        {
            get
            {
                return items;
            }
        }

        /// <summary>
        /// Gets depth frames synchronization delta.
        /// </summary>
        public string DepthSyncDelta
        {
            get
            {
                return depthSyncDelta;
            }
        }

        /// <summary>
        /// Gets a value indicating whether video mode has depth channel.
        /// </summary>
        public bool HasDepth
        {
            get
            {
                return hasDepth;
            }
        }

        /// <summary>
        /// Gets color frames synchronization delta.
        /// </summary>
        public string ColorSyncDelta
        {
            get
            {
                return colorSyncDelta;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [has color].
        /// </summary>
        public bool HasColor
        {
            get
            {
                return hasColor;
            }
        }

        #endregion



        #region Private static methods

        /// <summary>
        /// Generates items.
        /// </summary>
        /// <param name="statistics">The statistics.</param>
        /// <param name="videoSourceNames">Video sources names.</param>
        /// <param name="videoMode">The video mode.</param>
        static IEnumerable<ItemViewModel> GenerateItems(VideoRecordStatistics statistics, string[] videoSourceNames, VideoMode videoMode)
        {
            // The combined row always comes first, before any per-source rows, so Items always
            // holds 1 + N rows with one channel, or 1 + 2N rows with two channels, where N is the
            // source count.
            yield return new ItemViewModel(statistics.GlobalStatistics, "Обобщено");

            bool isPrimaryChannelDepth = videoMode.PrimaryChannelDescriptor.IsDepth;
            // HasSecondaryChannel is checked first so SecondaryChannelDescriptor is never read in
            // a single-channel mode.
            bool isSecondaryChannelDepth = videoMode.HasSecondaryChannel && videoMode.SecondaryChannelDescriptor.IsDepth;
            for (int i = 0; i < statistics.PrimaryStatistics.Count; i++)
            {
                string channel;
                if (videoMode.HasSecondaryChannel)
                {
                    // The channel suffix is added only when there are two channels, because with a
                    // single channel the source name alone identifies the row.
                    channel = isPrimaryChannelDepth ? " (глубина)" : " (цвет)";
                }
                else
                {
                    channel = String.Empty;
                }
                // videoSourceNames is indexed by the primary statistics position, so it needs at
                // least PrimaryStatistics.Count entries or this throws IndexOutOfRangeException.
                yield return new ItemViewModel(statistics.PrimaryStatistics[i], videoSourceNames[i] + channel);

                if (videoMode.HasSecondaryChannel)
                {
                    string channel2 = isSecondaryChannelDepth ? " (глубина)" : " (цвет)";
                    // Secondary statistics are indexed by the same i as the primary ones, so
                    // SecondaryStatistics must have at least as many entries as PrimaryStatistics
                    // whenever the mode has a secondary channel. Each source's secondary row comes
                    // right after its primary row.
                    yield return new ItemViewModel(statistics.SecondaryStatistics[i], videoSourceNames[i] + channel2);
                }
            }
        }

        /// <summary>
        /// Gets the sync delta.
        /// </summary>
        /// <param name="statistics">The statistics.</param>
        /// <param name="videoMode">The video mode.</param>
        /// <param name="isDepth">if set to <c>true</c> [is depth].</param>
        static string GetSyncDelta(VideoRecordStatistics statistics, VideoMode videoMode, bool isDepth)
        {
            // The primary channel is checked before the secondary, so if both channels are the
            // same kind, the primary delta is used. It returns null when neither channel matches
            // isDepth.
            if (videoMode.PrimaryChannelDescriptor.IsDepth == isDepth)
            {
                return FormatSyncDelta(statistics.PrimarySyncDelta);
            }
            if (videoMode.HasSecondaryChannel && videoMode.SecondaryChannelDescriptor.IsDepth == isDepth)
            {
                return FormatSyncDelta(statistics.SecondarySyncDelta);
            }
            return null;
        }

        /// <summary>
        /// Returns true if video mode has given channel.
        /// </summary>
        /// <param name="videoMode">The video mode.</param>
        /// <param name="isDepth">if set to <c>true</c> [is depth].</param>
        static bool GetHasChannel(VideoMode videoMode, bool isDepth)
        {
            // With a single channel, exactly one of depth or color is reported, because the
            // primary channel is either depth or color.
            if (videoMode.PrimaryChannelDescriptor.IsDepth == isDepth)
            {
                return true;
            }
            if (videoMode.HasSecondaryChannel && videoMode.SecondaryChannelDescriptor.IsDepth == isDepth)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Formats statistical value.
        /// </summary>
        /// <param name="value">The value.</param>
        static string FormatStatisticalValue(StatisticalValue value)
        {
            // The output has the form "average ± deviation (min—max)". For example, 29.87, 0.123,
            // 28, 30 becomes "29.9 ± 0.12 (28.0—30.0)". The number format follows the current
            // culture.
            return String.Format("{0:F1} ± {1:F2} ({2:F1}—{3:F1})", value.Average, value.Deviation, value.Min, value.Max);
        }

        /// <summary>
        /// Formats the sync delta.
        /// </summary>
        /// <param name="syncDelta">The sync delta.</param>
        static string FormatSyncDelta(StatisticalValue syncDelta)
        {
            // Sync deltas are stored in seconds and shown in milliseconds, so each of the four
            // values is multiplied by 1000; an average of 0.0125 s prints as "12.5". The average
            // and range get one decimal and the deviation two.
            return String.Format("{0:F1} ± {1:F2} мс ({2:F1}—{3:F1} мс)", syncDelta.Average * 1000.0, syncDelta.Deviation * 1000.0, syncDelta.Min * 1000.0, syncDelta.Max * 1000.0);

        }
        #endregion

        #region Internal classes

        /// <summary>
        /// Item view model.
        /// </summary>
        public class ItemViewModel
        {
            readonly IVideoRecordItemStatistics item;
            readonly string itemName;
            readonly string framesPerSecond;
            readonly string badFramesPerSecond;
            readonly string frameGapsPerSecond;

            /// <summary>
            /// All three rates are formatted once, here. The totals and longest-segment values are
            /// read from item on every access.
            /// </summary>
            public ItemViewModel(IVideoRecordItemStatistics item, string itemName)
            {
                this.item = item;
                this.itemName = itemName;
                this.framesPerSecond = FormatStatisticalValue(item.FramesPerSecond);
                this.badFramesPerSecond = FormatStatisticalValue(item.BadFramesPerSecond);
                this.frameGapsPerSecond = FormatStatisticalValue(item.FrameGapsPerSecond);
            }

            public string Name
            {
                get
                {
                    return itemName;
                }
            }

            public string FramesPerSecond
            {
                get
                {
                    return framesPerSecond;
                }
            }

            public string BadFramesPerSecond
            {
                get
                {
                    return badFramesPerSecond;
                }
            }

            public string FrameGapsPerSecond
            {
                get
                {
                    return frameGapsPerSecond;
                }
            }

            public int TotalBadFrames
            {
                get
                {
                    return item.TotalBadFrames;
                }
            }

            public int TotalFrameGaps
            {
                get
                {
                    return item.TotalFrameGaps;
                }
            }

            public int LongestBadFramesSegment
            {
                get
                {
                    return item.LongestBadFramesSegment;
                }
            }

            public int LongestFrameGap
            {
                get
                {
                    return item.LongestFrameGap;
                }
            }
        }

        #endregion
    }
}
