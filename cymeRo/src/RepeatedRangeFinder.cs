/*
 * Finds pairs of start positions in different keyed hash sequences whose hash sets stay alike over
 * a stretch of keys. Every index is sorted, then a map from each hash to every (sequence, key)
 * holding it is built. For each hash seen in more than one sequence, every cross-sequence pair of
 * its occurrences is walked forward in step, building a shared-over-union similarity.
 * IChannelTiming thresholds decide when to give up and when to record a MatchSpan, and repeated
 * spans are removed before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class RepeatedRangeFinder
{
    public static MatchSpan[] FindMatches(KeyedValueIndex[] indices, IChannelTiming timing)
    {
        // The two-pointer intersection in FindSequenceMatches needs each key's hash list in
        // ascending order, so every index is sorted before any lookup.
        foreach (KeyedValueIndex index in indices)
        {
            index.SortValues();
        }

        var matches = new List<MatchSpan>();
        foreach (KeyValuePair<uint, List<SequenceFrame>> pair in BuildHashIndex(indices))
        {
            // A hash found in only one sequence cannot start a cross-sequence match, so its pair
            // loop is skipped.
            if (pair.Value.Select(frame => frame.sequenceIndex).Distinct().Count() > 1)
            {
                matches.AddRange(FindSequenceMatches(indices, pair.Key, pair.Value, timing));
            }
        }

        // A frame pair that shares several hashes is walked once per hash with identical results,
        // and MatchSpan orders its two sides, so Distinct keeps one span.
        return matches.Distinct().ToArray();
    }

    private static List<MatchSpan> FindSequenceMatches(KeyedValueIndex[] indices, uint hash, List<SequenceFrame> frames, IChannelTiming timing)
    {
        var result = new List<MatchSpan>();

        for (int n = 0; n < frames.Count - 1; n++)
        {
            SequenceFrame first = frames[n];
            for (int s = n + 1; s < frames.Count; s++)
            {
                SequenceFrame second = frames[s];
                if (first.sequenceIndex == second.sequenceIndex)
                {
                    continue;
                }

                KeyedValueIndex firstSequence = indices[first.sequenceIndex];
                KeyedValueIndex secondSequence = indices[second.sequenceIndex];
                int firstKey = first.frameIndex;
                int secondKey = second.frameIndex;
                int total = 0;
                int common = 0;
                int length = 0;
                bool matched = false;
                int step;

                do
                {
                    SequenceHashes firstHashes = GetHashes(firstSequence, firstKey);
                    SequenceHashes secondHashes = GetHashes(secondSequence, secondKey);

                    int i = 0;
                    int j = 0;
                    int shared = 0;
                    int firstCount = firstHashes.hashes.Count;
                    int secondCount = secondHashes.hashes.Count;
                    // common and total add up over the whole walk, so similarity is cumulative;
                    // e.g. {1,3,5} and {3,5,7} share 2, adding 2 to common and 3+3-2=4 to total,
                    // giving 0.5.
                    while (i < firstCount && j < secondCount)
                    {
                        if (firstHashes.hashes[i] < secondHashes.hashes[j])
                        {
                            i++;
                        }
                        else if (secondHashes.hashes[j] < firstHashes.hashes[i])
                        {
                            j++;
                        }
                        else
                        {
                            shared++;
                            i++;
                            j++;
                        }
                    }

                    common += shared;
                    total += firstHashes.hashes.Count + secondHashes.hashes.Count - shared;

                    // A negative NextKey is treated as no further key; keeping the key makes that
                    // side's gap 0, so step becomes 0 and the loop ends after this pass's checks.
                    int nextFirst = firstSequence.NextKey(firstKey);
                    if (nextFirst < 0)
                    {
                        nextFirst = firstKey;
                    }

                    int nextSecond = secondSequence.NextKey(secondKey);
                    if (nextSecond < 0)
                    {
                        nextSecond = secondKey;
                    }

                    // Both keys move by the smaller gap so they keep equal offsets from their
                    // starts; e.g. keys 10 and 40 with next keys 12 and 41 step by 1 to 11 and 41,
                    // and a key missing from its index reads as an empty list.
                    step = Math.Min(nextFirst - firstKey, nextSecond - secondKey);
                    firstKey += step;
                    secondKey += step;
                    length += step;

                    double similarity = common / (double)total;
                    // Checked before the match test: reaching GetDroppedCount or falling below
                    // GetPeakRate(length) ends the walk with no match, even if the match test
                    // would also pass.
                    if (length >= timing.GetDroppedCount() || similarity < timing.GetPeakRate(length))
                    {
                        break;
                    }

                    // Without a match the walk goes on until a break or a zero step, and a zero
                    // step with no match records nothing.
                    if (length > timing.GetFrameCount() && similarity > timing.GetAverageRate(length))
                    {
                        matched = true;
                        break;
                    }
                }
                while (step != 0);

                if (matched)
                {
                    // The span stores the starting keys converted by GetTimestamp and the
                    // cumulative similarity at the moment of the match, with a repeat count of 1.
                    result.Add(new MatchSpan(
                        first.sequenceIndex,
                        timing.GetTimestamp(first.frameIndex),
                        second.sequenceIndex,
                        timing.GetTimestamp(second.frameIndex),
                        common / (float)total,
                        1));
                }
            }
        }

        return result;
    }

    private static SequenceHashes GetHashes(KeyedValueIndex index, int key)
    {
        List<uint> values;
        // A key absent from the index yields an empty list, which adds the other side's hashes to
        // total and nothing to common.
        if (!index.TryGetValues(key, out values))
        {
            values = new List<uint>();
        }

        return new SequenceHashes(key, values);
    }

    private static Dictionary<uint, List<SequenceFrame>> BuildHashIndex(KeyedValueIndex[] indices)
    {
        var result = new Dictionary<uint, List<SequenceFrame>>();
        for (int sequence = 0; sequence < indices.Length; sequence++)
        {
            // Each (key, hash) entry adds one occurrence, so a hash present under many keys of one
            // sequence appears there many times.
            foreach (KeyedValueIndex.KeyValue entry in indices[sequence])
            {
                List<SequenceFrame> frames;
                if (!result.TryGetValue(entry.Value, out frames))
                {
                    frames = new List<SequenceFrame>();
                    result.Add(entry.Value, frames);
                }

                frames.Add(new SequenceFrame(sequence, entry.Key));
            }
        }

        return result;
    }

    public struct MatchSpan : IEquatable<MatchSpan>
    {
        public readonly int firstIndex;
        public readonly TimeSpan firstTime;
        public readonly int secondIndex;
        public readonly TimeSpan secondTime;
        public readonly float similarity;
        public readonly int repeatCount;

        /// <summary>
        /// Sides are ordered by sequence index so that A/B and B/A build equal spans.
        /// </summary>
        public MatchSpan(int indexA, TimeSpan timeA, int indexB, TimeSpan timeB, float similarity, int repeatCount = 1)
        {
            if (indexA < indexB)
            {
                firstIndex = indexA;
                firstTime = timeA;
                secondIndex = indexB;
                secondTime = timeB;
            }
            else
            {
                firstIndex = indexB;
                firstTime = timeB;
                secondIndex = indexA;
                secondTime = timeA;
            }

            this.similarity = similarity;
            this.repeatCount = repeatCount;
        }

        public TimeSpan GetDuration()
        {
            // Difference between the two start times, each in its own sequence; negative when the
            // lower-indexed sequence starts later.
            return secondTime - firstTime;
        }

        public bool Equals(MatchSpan other)
        {
            return firstIndex == other.firstIndex &&
                secondIndex == other.secondIndex &&
                firstTime == other.firstTime &&
                secondTime == other.secondTime &&
                similarity == other.similarity &&
                repeatCount == other.repeatCount;
        }
    }

    private struct SequenceFrame
    {
        public readonly int sequenceIndex;
        public readonly int frameIndex;

        public SequenceFrame(int sequenceIndex, int frameIndex)
        {
            this.sequenceIndex = sequenceIndex;
            this.frameIndex = frameIndex;
        }
    }

    private struct SequenceHashes
    {
        public readonly int index;
        public readonly List<uint> hashes;

        public SequenceHashes(int index, List<uint> hashes)
        {
            this.index = index;
            this.hashes = hashes;
        }
    }
}
