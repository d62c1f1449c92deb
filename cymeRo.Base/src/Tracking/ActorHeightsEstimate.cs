/*
 * Collects per-frame actor height readings for each source and later reduces each tracked id's
 * readings to one smoothed height. RegisterHeightValues is called once per frame and appends each
 * reading to a list keyed by source index and then by tracking id. GetHeights reads those lists
 * back through CalcHeight. The lists only grow, so each GetHeights call sees every reading
 * registered so far for that source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zalleLixMath;
using zalleLixSkeletonModels;

namespace cymeRo.Base.Tracking
{
    public class ActorHeightsEstimate
    {
        /// <summary>
        /// Source index, then tracking id, then every height reading registered for that id, null
        /// readings included.
        /// </summary>
        private Dictionary<int, Dictionary<ulong, List<double?>>> heightValues;

        private const int WINDOW = 10;

        public ActorHeightsEstimate()
        {
            heightValues = new Dictionary<int, Dictionary<ulong, List<double?>>>();
        }

        public void RegisterHeightValues(int sourceIndex, IEnumerable<ActorHeightData> heights)
        {
            int trackingIdsCount = heights.Count();
            if (!heightValues.ContainsKey(sourceIndex))
            {
                heightValues.Add(sourceIndex, new Dictionary<ulong, List<double?>>());
            }

            Dictionary<ulong, List<double?>> idHeights = heightValues[sourceIndex];

            // A new id is admitted only while the number of known ids is below this batch's size,
            // so a source never tracks more ids than its largest batch. Example: with A and B
            // known and a batch of B and C, C is not admitted and goes to the ignored list.
            int trackScanned = idHeights.Keys.Count;
            List<ActorHeightData> ignoredAtTheMoment = new List<ActorHeightData>();

            foreach (var hs in heights)
            {
                if (idHeights.ContainsKey(hs.TrackingId))
                {
                    idHeights[hs.TrackingId].Add(hs.ActorHeight);
                }
                else if (trackScanned < trackingIdsCount)
                {
                    idHeights.Add(hs.TrackingId, new List<double?>());
                    idHeights[hs.TrackingId].Add(hs.ActorHeight);
                    trackScanned++;
                }
                else
                {
                    ignoredAtTheMoment.Add(hs);
                }
            }

            if (ignoredAtTheMoment.Count > 0)
            {
                // These are the known ids missing from this batch. Ignored readings are appended
                // to them by position, so in the example above C's height is added to A's list.
                var removedIds = idHeights.Keys.Where(id => heights.FirstOrDefault(ahd => ahd.TrackingId.Equals(id)) == null).ToList();

                for (int i = 0; i < ignoredAtTheMoment.Count && i < ignoredAtTheMoment.Count; i++)
                {
                    idHeights[removedIds[i]].Add(ignoredAtTheMoment[i].ActorHeight);
                }
            }
        }

        public IEnumerable<ActorHeightData> GetHeights(int sourceIndex)
        {
            List<ActorHeightData> results = new List<ActorHeightData>();

            if(!heightValues.ContainsKey(sourceIndex))
            {
                return results;
            }

            Dictionary<ulong, List<double?>> idHeights = heightValues[sourceIndex];

            foreach (var id in idHeights.Keys)
            {
                int framesUsedForCalculation;
                double? height = CalcHeight(idHeights[id], out framesUsedForCalculation);
                results.Add(new ActorHeightData(id, height, framesUsedForCalculation));
            }

            return results;
        }

        private double? CalcHeight(List<double?> values, out int framesUsedForCalculation)
        {
            // A missing list, or one that holds only nulls, gives a null height with zero frames
            // used.
            if (values == null || !values.Any((v) => v != null))
            {
                framesUsedForCalculation = 0;
                return null;
            }

            // Nulls are dropped before filtering, so the frame count covers real readings only.
            // The result is the median average of the series after a ten-sample averaging filter.
            double[] array = values.Where(v => v != null).Select(v => v.Value).ToArray();
            var filtered = SignalFilters.AverageFilter(array, WINDOW);

            double mv = SignalFilters.MedianAverage(filtered);
            framesUsedForCalculation = array.Length;

            return mv;
        }

    }
}
