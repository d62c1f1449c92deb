/*
 * Holds the per-source and overall video statistics for one recording session, plus two sync-delta
 * accumulators, and hands them out under a single lock. The constructor sizes everything from the
 * video mode and the active sources. Per-source arrays are only created for the secondary channel
 * when the mode has one. GetRecordStatistics bundles the shared statistics objects with snapshots
 * of the current sync deltas. Reset clears every accumulator in place, so references handed out
 * earlier stay valid and start again from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zalleLixMath;
using cymeRo.Base.Statistics;
using cymeRo.Base.VideoSource;

namespace cymeRo.Core.Recording
{
    internal sealed class RecordingStatisticsContainer
    {
        /// <summary>
        /// The source sequence is enumerated up to three times, so the primary array, secondary
        /// array and model names line up by index only if each pass yields the same sources in the
        /// same order.
        /// </summary>
        public RecordingStatisticsContainer(CompoundVideoMode videoMode, IEnumerable<IVideoSource> activeVideoSources)
        {
            analysisRate = videoMode.FramesPerSecond;
            hasSecondarySource = videoMode.HasSecondaryChannel;
            
            // Every statistics instance, global and per source, is built with the same six
            // arguments, with the analysis rate taken from the video mode's frame rate.
            globalStatistics = new VideoSourceStatistics(0.1, 300, 10, analysisRate, 0.1, 0.35);
            primaryStatistics = activeVideoSources.Select(isp => new VideoSourceStatistics(0.1, 300, 10, analysisRate, 0.1, 0.35)).ToArray();

            // Without a secondary channel the secondary array stays null, and
            // GetSecondaryStatistics returns null.
            if (hasSecondarySource)
                secondaryStatistics = activeVideoSources.Select(CreateVideoSourceStatistics).ToArray();

            modelNames = activeVideoSources.Select(isp => isp.ModelName).ToArray();
        }

        public VideoSourceStatistics GetGlobalStatistics()
        {
            // The lock only guards reading the reference; callers get the shared live object, not
            // a copy.
            lock (lockObject)
            {
                return globalStatistics;
            }
        }

        public VideoSourceStatistics[] GetPrimaryStatistics()
        {
            lock (lockObject)
            {
                return primaryStatistics;
            }
        }

        public VideoSourceStatistics[] GetSecondaryStatistics()
        {
            lock (lockObject)
            {
                return secondaryStatistics;
            }
        }

        public StatisticalValueAccumulator GetPrimarySyncAccumulator()
        {
            lock (lockObject)
            {
                return primarySyncDelta;
            }
        }

        public StatisticalValueAccumulator GetSecondarySyncAccumulator()
        {
            lock (lockObject)
            {
                return secondarySyncDelta;
            }
        }

        /// <summary>
        /// Statistics objects are shared by reference, while the sync deltas are copied as their
        /// CurrentValue at the moment of the call.
        /// </summary>
        public VideoRecordStatistics GetRecordStatistics()
        {
            lock (lockObject)
            {
                var statistics = new VideoRecordStatistics()
                    {
                        GlobalStatistics = globalStatistics,
                        ModelNames = modelNames,
                        PrimaryStatistics = primaryStatistics,
                        PrimarySyncDelta = primarySyncDelta.CurrentValue
                    };
                if (hasSecondarySource)
                {
                    statistics.SecondaryStatistics = secondaryStatistics;
                    statistics.SecondarySyncDelta = secondarySyncDelta.CurrentValue;
                }
                return statistics;
            }
        }

        public void Reset()
        {
            lock (lockObject)
            {
                globalStatistics.Reset(analysisRate);
                Array.ForEach(primaryStatistics, ps => ps.Reset(analysisRate));
                primarySyncDelta.Reset();
                // A non-null secondary array exists exactly when the mode has a secondary channel,
                // so this test matches hasSecondarySource.
                if (secondaryStatistics != null)
                {
                    Array.ForEach(secondaryStatistics, ResetSourceStatistics);
                    secondarySyncDelta.Reset();
                }
            }
        }

        /// <summary>
        /// The source argument is ignored, so every secondary entry starts with the same settings
        /// as the primary ones.
        /// </summary>
        private VideoSourceStatistics CreateVideoSourceStatistics(IVideoSource source)
        {
            return new VideoSourceStatistics(0.1, 300, 10, analysisRate, 0.1, 0.35);
        }

        private void ResetSourceStatistics(VideoSourceStatistics statistics)
        {
            statistics.Reset(analysisRate);
        }

        private readonly VideoSourceStatistics globalStatistics;
        private readonly VideoSourceStatistics[] primaryStatistics;
        private readonly VideoSourceStatistics[] secondaryStatistics;
        private readonly StatisticalValueAccumulator primarySyncDelta = new StatisticalValueAccumulator();
        /// <summary>
        /// Created even when there is no secondary channel, so Reset and the accessor never see
        /// null here.
        /// </summary>
        private readonly StatisticalValueAccumulator secondarySyncDelta = new StatisticalValueAccumulator();

        private IReadOnlyList<string> modelNames;
        private double analysisRate;
        private bool hasSecondarySource;
        private readonly object lockObject = new object();
    }
}
