/*
 * Finds T-pose moments in per-frame pose data for each source and splits the recording into takes
 * that start at them. RegisterTPoseValues stores one list of frame-stamped copies per source and
 * frame index. GetTPoseData smooths the per-frame mean mismatch and, for each long enough run of
 * all-candidate frames, picks the frame with the lowest smoothed mismatch. GetTakesData turns
 * those frames into take ranges. Tracking ids are held in one list shared by every source, and
 * both readers rely on frame keys enumerating in registration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using zalleLixMath;
using zalleLixSkeletonModels;
using zalleLixSkeletonModels.Kinect2;

namespace cymeRo.Base.Tracking
{
    public class ActorTPoseAndTakesDetector
    {
        /// <summary>
        /// Source index, then frame index, then the frame-stamped pose entries registered for that
        /// frame.
        /// </summary>
        private Dictionary<int, Dictionary<int, List<ActorTPoseData>>> values;
        private List<ulong> trackingIds;

        private const int MIN_FRAMES_BETWEEN_TAKES = 10;
        private const int FILTER_WINDOW_SIZE = 10;
        private const int NOT_IN_TPOSE_MINIMUM_FRAMES_TO_DETECT_END_OF_TAKE = 30;
        private const int MIN_TPOSE_FRAMES = 20;

        public ActorTPoseAndTakesDetector()
        {
            values = new Dictionary<int, Dictionary<int, List<ActorTPoseData>>>();
            trackingIds = new List<ulong>();
        }

        public void RegisterTPoseValues(int sourceIndex, IEnumerable<ActorTPoseData> tPosesData, int frameIndex)
        {
            // A null or empty batch registers nothing, which leaves that frame index free for a
            // later call.
            if(tPosesData == null || tPosesData.Count() == 0)
            {
                return;
            }

            int trackingIdsCount = tPosesData.Count();

            if(!values.ContainsKey(sourceIndex))
            {
                values.Add(sourceIndex, new Dictionary<int, List<ActorTPoseData>>());
            }

            Dictionary<int, List<ActorTPoseData>> frameTPoses = values[sourceIndex];

            if(frameTPoses.ContainsKey(frameIndex))
            {
                // This frame already processed
                return;
            }

            List<ActorTPoseData> tPosesForFrame = new List<ActorTPoseData>();

            // Admission uses the tracking id list shared across sources. A new id is added only
            // while that list is shorter than this batch, and any later entries go to the ignored
            // list.
            int trackScanned = trackingIds.Count;
            List<ActorTPoseData> ignoredAtTheMoment = new List<ActorTPoseData>();

            foreach (var tpd in tPosesData)
            {
                ActorTPoseData tpdCopy = new ActorTPoseData(tpd.TrackingId, tpd.IsTPoseCandidate, tpd.TPoseMismatch, frameIndex);
                if (trackingIds.Contains(tpd.TrackingId))
                {
                    tPosesForFrame.Add(tpdCopy);
                }
                else if (trackScanned < trackingIdsCount)
                {
                    trackingIds.Add(tpd.TrackingId);
                    tPosesForFrame.Add(tpdCopy);
                    trackScanned++;
                }
                else
                {
                    ignoredAtTheMoment.Add(tpd);
                }
            }

            if (ignoredAtTheMoment.Count > 0)
            {
                var removedIds = trackingIds.Where(id => tPosesData.FirstOrDefault(tpd => tpd.TrackingId.Equals(id)) == null).ToList();

                for (int i = 0; i < ignoredAtTheMoment.Count && i < ignoredAtTheMoment.Count; i++)
                {
                    ActorTPoseData tpdCopy = ignoredAtTheMoment[i];
                    // Ignored entries are still stored for this frame under their own ids, so
                    // every entry of the batch ends up in the frame's list.
                    tPosesForFrame.Add(new ActorTPoseData(tpdCopy.TrackingId, tpdCopy.IsTPoseCandidate, tpdCopy.TPoseMismatch, frameIndex));
                }
            }

            frameTPoses.Add(frameIndex, tPosesForFrame);
        }

        public IReadOnlyList<TakeData> GetTakesData(int sourceIndex)
        {
            List<TakeData> takesData = new List<TakeData>();

            var tPosesList = GetTPoseData(sourceIndex);
            if(tPosesList.Count == 0)
            {
                return takesData;
            }

            Dictionary<int, List<ActorTPoseData>> frameTPoses = values[sourceIndex];
            int lastFrameIndex = frameTPoses.Last().Key;

            for (int k = 0; k < tPosesList.Count; k++)
            {
                var currentFrame = tPosesList.Keys.ElementAt(k);
                // A take ends ten frames before the last registered frame that precedes the next
                // T-pose, or at the last registered frame for the final take. Example: with every
                // frame registered and T-poses at 100 and 400, the first take runs from 100 to
                // 389.
                int end = k + 1 >= tPosesList.Count ? lastFrameIndex :
                          frameTPoses.Keys.Last((int ind) => ind < tPosesList.Keys.ElementAt(k + 1)) - FILTER_WINDOW_SIZE;
                // Takes last at least ten frames. If the next T-pose were at 105, the end would be
                // 94, and it is raised to 110.
                if(end - currentFrame < FILTER_WINDOW_SIZE)
                {
                    end = currentFrame + FILTER_WINDOW_SIZE;
                }

                TakeData take = new TakeData(currentFrame, end);
                foreach (var tPose in tPosesList[currentFrame])
                {
                    take.AddTPose(tPose);
                }

                takesData.Add(take);
            }

            return takesData;
        }

        public IReadOnlyDictionary<int, IReadOnlyList<ActorTPoseData>> GetTPoseData(int sourceIndex)
        {
            Dictionary<int, IReadOnlyList<ActorTPoseData>> tPosesList = new Dictionary<int, IReadOnlyList<ActorTPoseData>>();

            if(!values.ContainsKey(sourceIndex))
            {
                return tPosesList;
            }

            Dictionary<int, List<ActorTPoseData>> frameTPoses = values[sourceIndex];
            // Fewer than ten registered frames yield no T-poses.
            if (frameTPoses == null || frameTPoses.Count <= FILTER_WINDOW_SIZE - 1)
            {
                return tPosesList;
            }

            // Each frame is reduced to the mean mismatch over its entries, and that series is
            // smoothed over a ten-frame window.
            double[] result = SignalFilters.AverageFilter(frameTPoses.Select(v => v.Value.Average(tp => tp.TPoseMismatch)).ToArray(), FILTER_WINDOW_SIZE).ToArray();

            double minValue = Double.MaxValue;
            int notTPoseCandidate = 0;
            int tPoseCandidateCount = 0;
            int minIndex = -1;

            int maxTPosesCount = 0;
            int minIndexForMaxTPoses = -1;

            for (int i = 0; i < result.Length; i++)
            {
                // Smoothed sample i is matched to the frame registered five positions later, which
                // is half the window.
                int frameIndex = frameTPoses.Keys.ElementAt(i + FILTER_WINDOW_SIZE / 2);

                List<ActorTPoseData> tPoses = frameTPoses[frameIndex];
                if (tPoses == null || tPoses.Count == 0)
                {
                    continue;
                }

                // The last sample never counts as a candidate, so any run still in progress is
                // closed at the end of the scan.
                if (i < result.Length - 1 && tPoses.All(tp => tp.IsTPoseCandidate))
                {
                    notTPoseCandidate = 0;

                    tPoseCandidateCount++;
                    if (result[i] < minValue)
                    {
                        minValue = result[i];
                        minIndex = i;
                    }
                    continue;
                }

                // A closing run of fewer than twenty all-candidate frames is dropped. A run of
                // twenty or more becomes the pending best only if it is longer than the current
                // best.
                if (tPoseCandidateCount > 0 && tPoseCandidateCount < MIN_TPOSE_FRAMES)
                {
                    minIndex = -1;
                    minValue = Double.MaxValue;
                }

                if ( tPoseCandidateCount >= MIN_TPOSE_FRAMES && minIndex != -1 && tPoseCandidateCount > maxTPosesCount )
                {
                    maxTPosesCount = tPoseCandidateCount;
                    minIndexForMaxTPoses = minIndex;
                }

                minIndex = -1;
                minValue = Double.MaxValue;
                tPoseCandidateCount = 0;
                notTPoseCandidate++;

                // The pending best is emitted after more than thirty non-candidate frames, or at
                // the last sample, and runs inside that gap compete with it. Example: a 25-frame
                // run followed by 31 other frames yields one key, at the run's lowest smoothed
                // mismatch.
                if(minIndexForMaxTPoses != -1)
                {
                    if (notTPoseCandidate > NOT_IN_TPOSE_MINIMUM_FRAMES_TO_DETECT_END_OF_TAKE || i == result.Length - 1)
                    {
                        var key = frameTPoses.Keys.ElementAt(minIndexForMaxTPoses + FILTER_WINDOW_SIZE / 2);
                        List<ActorTPoseData> tPosesForTake = frameTPoses[key].Select(tp => new ActorTPoseData(tp.TrackingId, tp.IsTPoseCandidate, tp.TPoseMismatch, tp.FrameIndex)).ToList();
                        tPosesList.Add(key,tPosesForTake);

                        minIndex = -1;
                        minIndexForMaxTPoses = -1;
                        maxTPosesCount = 0;
                        minValue = Double.MaxValue;
                    }
                }
            }

            return tPosesList;
        }
    }
}
