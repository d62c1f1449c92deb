/*
 * Picks a frame in each of several video files by finding repeated ranges between their onset
 * sequences and turning the matches into time offsets for each file. SelectThumbnails opens each
 * distinct path as a VideoSource2, runs onset detection on it, and asks RepeatedRangeFinder for
 * matches at filter steps 1, 2, 4 and 8, choosing between the results of successive steps. The
 * chosen spans are reduced to spanning edges, and DifferenceOffset spreads offsets across them
 * into connected groups whose earliest member sits at zero. Progress runs from 0 to 95 while
 * loading and then steps up to 100, and each progress update also checks the cancellation token.
 * The records and token fields hold state for one call only, so calls on one instance must not
 * overlap.
 */
using cytaRia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MatchSpan = RepeatedRangeFinder.MatchSpan;

internal sealed class ThumbnailSelector
{
    /// <summary>
    /// Limits shared by the step search and by quality classification; MaxStep is 8, so the search
    /// tries steps 1, 2, 4 and 8.
    /// </summary>
    private static class Thresholds
    {
        public static readonly int MaxStep = 1 << 3;
        public static readonly float MinDelta = 0.005f;
        public static readonly float HighThreshold = 0.05f;
        public static readonly int MinFrames = 2;
        public static readonly int MaxCount = 4;

        /// <summary>
        /// Returns None when either input is zero or less, and Low when either is under its
        /// minimum; otherwise it returns High only when both reach the upper limits. For example,
        /// (0.004, 10) gives Low, (0.03, 3) gives Middle and (0.06, 5) gives High.
        /// </summary>
        public static DetailLevel Classify(float light, int point)
        {
            if (light <= 0 || point <= 0) return DetailLevel.None;
            if (light < MinDelta || point < MinFrames) return DetailLevel.Low;
            if (light >= HighThreshold && point >= MaxCount) return DetailLevel.High;
            else return DetailLevel.Middle;

        }
    }

    private static readonly TraceWriter TraceWriter = new TraceWriter(EncryptedResourceLoader.GetString(382326175));

    VideoSource2[] records = null;
    System.Threading.CancellationToken cancellationToken;
    double pr;
    /// <summary>
    /// Every assignment checks the token first, so setting progress throws
    /// OperationCanceledException once cancellation is requested, and this includes assignments
    /// made from the loading callback.
    /// </summary>
    double progress { get => pr; set { cancellationToken.ThrowIfCancellationRequested(); pr = value; ProgressChanged?.Invoke(this, EventArgs.Empty); } }
    private EventHandler ProgressChanged;

    public double CurrentProgress() => pr;

    /// <summary>
    /// Lock-free add: it retries the compare-exchange until no other thread has replaced the
    /// delegate between the read and the swap.
    /// </summary>
    public void AddProgressChanged(EventHandler handler)
    {
        EventHandler current = ProgressChanged, previous;
        do
        {
            previous = current;
            current = Interlocked.CompareExchange(ref ProgressChanged, (EventHandler)Delegate.Combine(previous, handler), previous);
        } while (current != previous);
    }

    /// <summary>
    /// Same retry loop as AddProgressChanged, but it removes the handler from the current
    /// invocation list.
    /// </summary>
    public void RemoveProgressChanged(EventHandler handler)
    {
        EventHandler current = ProgressChanged, previous;
        do
        {
            previous = current;
            current = Interlocked.CompareExchange(ref ProgressChanged, (EventHandler)Delegate.Remove(previous, handler), previous);
        } while (current != previous);
    }

    public TimingOptions[] SelectThumbnails(string[] Paths, CancellationToken cancellationToken)
    {
        // Duplicate paths that differ only in case share one record; the result loop below maps
        // each input path back to that record.
        var files = Paths.Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
        TraceWriter.Information($"/source:{string.Join(" ", files.Select((f, i) => $"[{i}]{f}"))}");
        this.records = new VideoSource2[files.Length];
        this.cancellationToken = cancellationToken;
        try
        {
            progress = 0.0;
            TraceWriter.Information($"/------\\ Loading files");
            for (int f = 0; f < records.Length; f++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                records[f] = new VideoSource2(files[f]);
                // Position changes from each clock drive the 0–95 progress range through
                // LoadingProgressChange until the finally block unsubscribes.
                records[f].GetClock().AddPositionChanged(LoadingProgressChange);
            }

            TraceWriter.Information($"/------\\ Initialize");
            foreach (var record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                record.LoadFrameInfo();
            }

            this.progress = 95.0;
            TraceWriter.Information($"/------\\ Find shortest path");
            var indices = records.Select(r => r.GetFrameInfo()).ToArray();
            var paths = new MatchSpan[0];
            // A step with no matches moves on to the next step until some earlier step has
            // produced paths. When a step does find matches, its representatives are compared with
            // the previous step's representatives.
            for (int step = 1; step <= Thresholds.MaxStep; step *= 2)
            {
                this.progress = 96.0;
                var found = RepeatedRangeFinder.FindMatches(indices, OnsetDetector.CreateFilterBank(step));
                if (found.Length > 0)
                {
                    TraceWriter.Information($"/------\\ Success find path | step:{step}");

                    PrintPath(found, $"/path:");

                    this.progress = 97.0;
                    TraceWriter.Information($"/------\\ Reduce error forward");
                    var previous = paths;
                    paths = PointClusterer.SelectRepresentatives(found);

                    PrintPath(paths, $"/new path:");

                    // At the first successful step below 8, representatives that still include a
                    // Low span or form more than one cluster are kept as a fallback, and the next
                    // step is tried.
                    if (step < Thresholds.MaxStep && previous.Length == 0)
                    {
                        if (Clean(paths).Any() || PointClusterer.CountClusters(paths) > 1)
                        {
                            TraceWriter.Information($"/------\\ Success reduce error backward");
                            continue;
                        }
                    }

                    // The new paths are kept if they have more spans, fewer clusters or fewer Low
                    // spans than the previous paths. Otherwise the search goes back to the
                    // previous paths. When the previous array is empty, the first test alone keeps
                    // any non-empty new result.
                    if (previous.Length < paths.Length || PointClusterer.CountClusters(previous) > PointClusterer.CountClusters(paths) ||
                        Clean(previous).Count() > Clean(paths).Count())
                        break;

                    TraceWriter.Information($"/------\\ Success reduce error backward");
                    paths = previous;
                    break;
                }

                // Reached when this step found nothing. Paths kept from an earlier step end the
                // search; with no paths yet, the next step is tried.
                if (paths.Length > 0)
                {
                    TraceWriter.Information($"/------\\ Not find path | step:{step}");

                    break;
                }
            }

            progress = 98.0;
            TraceWriter.Information($"/------\\ Reduce cost from Init");

            {
                var _paths = PointClusterer.SelectSpanningEdges(paths);
                PrintPath(_paths, $"/path:");

                progress = 99.0;
                TraceWriter.Information($"/------\\ Find difference offset");
                DifferenceOffset(_paths);

                TraceWriter.Information($"/summary/distance:" + string.Join(" ", records.Select((r, index) =>
                    string.Format(EncryptedResourceLoader.GetString(382323287), index, r.GetTimestamp(), r.GetGroup(), r.GetQuality()))));

                progress = 100.0;
                // Results follow the caller's original order and length, so duplicate inputs
                // receive the same frame. Single finds exactly one record because the distinct
                // step and this lookup compare paths the same case-insensitive way.
                var results = new TimingOptions[Paths.Length];
                for (int c = 0; c < results.Length; c++)
                {
                    var r = records.Single(x => x.GetPath().Equals(Paths[c], StringComparison.InvariantCultureIgnoreCase));
                    results[c] = r.ToSelectedFrame();
                }
                return results;
            }
        }
        finally
        {
            // Records can be null here if opening a file threw or cancellation stopped the loading
            // loop partway.
            foreach (var record in records)
            {
                if (record != null)
                {
                    record.GetClock().RemovePositionChanged(LoadingProgressChange);
                    record.Dispose();
                }
            }
            records = null;
            cancellationToken = CancellationToken.None;
        }
    }

    /// <summary>
    /// Keeps only the spans that Classify rates Low. The step search counts these to compare
    /// candidate path sets.
    /// </summary>
    private static IEnumerable<MatchSpan> Clean(IEnumerable<MatchSpan> p) =>
        p.Where(span => Thresholds.Classify(span.similarity, span.repeatCount) == DetailLevel.Low);

    private void LoadingProgressChange(object sender, EventArgs e)
    {
        // Each record's position is capped at its duration before summing. For example, clips of
        // 60 s and 40 s at positions 30 s and 40 s give 95 × 70 / 100 = 66.5.
        var total = records.Sum(s => s.GetClock().GetFrameDuration().TotalSeconds);
        var current = records.Sum(s => Math.Min(s.GetClock().CurrentPosition.TotalSeconds, s.GetClock().GetFrameDuration().TotalSeconds));
        var dp = 95.0 * current / total;
        progress = dp;
    }

    private static void PrintPath(MatchSpan[] paths, string name)
    {
        TraceWriter.Information($"{name}" + EncryptedResourceLoader.GetString(382326614) + string.Join(" ", paths.Select(
            ie => string.Format(EncryptedResourceLoader.GetString(382323297), ie.similarity, ie.repeatCount, ie.firstIndex, ie.secondIndex, ie.firstTime, ie.secondTime, ie.GetDuration()))));
    }

    /// <summary>
    /// Sets each record's timestamp, group, sharpness and extent from the spans. Sharpness and
    /// extent end up as the smallest similarity and repeat count among the spans that touch the
    /// record.
    /// </summary>
    private void DifferenceOffset(MatchSpan[] spans)
    {
        if (spans.Length < 1)
            return;

        var pending = new List<MatchSpan>(spans);
        int group = 0;
        while (pending.Count > 0)
        {
            // The first pending span starts a new group: its first record is placed at zero and
            // its second at the span's duration.
            var span = pending[0];
            pending.RemoveAt(0);

            var first = records[span.firstIndex];
            first.SetTimestamp(TimeSpan.Zero);
            first.SetGroup(group);
            first.SetSharpness(span.similarity);
            first.SetExtent(span.repeatCount);

            var second = records[span.secondIndex];
            second.SetTimestamp(span.GetDuration());
            second.SetGroup(group);
            second.SetSharpness(span.similarity);
            second.SetExtent(span.repeatCount);

            bool changed = true;
            // Repeats passes over the remaining spans until a pass places no new record. Spans
            // still pending after that belong to a different component and start the next group.
            while (changed && pending.Count > 0)
            {
                changed = false;
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    span = pending[i];
                    first = records[span.firstIndex];
                    second = records[span.secondIndex];

                    // A span whose records are both placed is only used to tighten their minimums,
                    // and is then dropped without placing anything.
                    if (first.GetTimestamp().HasValue)
                    {
                        first.SetSharpness(Math.Min(span.similarity, first.GetSharpness()));
                        first.SetExtent(Math.Min(span.repeatCount, first.GetExtent()));

                        if (!second.GetTimestamp().HasValue)
                        {
                            second.SetTimestamp(first.GetTimestamp().Value + span.GetDuration());
                            second.SetGroup(group);
                            second.SetSharpness(span.similarity);
                            second.SetExtent(span.repeatCount);
                            changed = true;
                        }
                        else
                        {
                            second.SetSharpness(Math.Min(span.similarity, second.GetSharpness()));
                            second.SetExtent(Math.Min(span.repeatCount, second.GetExtent()));
                        }
                        pending.RemoveAt(i);
                    }
                    else if (second.GetTimestamp().HasValue)
                    {
                        // Working backwards, the first record is placed at the second record's
                        // time minus the duration, which can be negative until the shift below.
                        second.SetSharpness(Math.Min(span.similarity, second.GetSharpness()));
                        second.SetExtent(Math.Min(span.repeatCount, second.GetExtent()));

                        first.SetTimestamp(second.GetTimestamp() - span.GetDuration());
                        first.SetGroup(group);
                        first.SetSharpness(span.similarity);
                        first.SetExtent(span.repeatCount);
                        changed = true;
                        pending.RemoveAt(i);
                    }
                }
            }
            group++;
        }

        // Shifts each group so its earliest member starts at zero. For example, with spans B→C of
        // 3 s and then A→B of 2 s, the records start as A=−2, B=0 and C=3, and end as A=0, B=2 and
        // C=5.
        var placed = records.Where(r => r.GetTimestamp().HasValue);
        foreach (var key in placed.Select(r => r.GetGroup()).Distinct())
        {
            var members = placed.Where(r => r.GetGroup() == key);
            var min = members.Min(r => r.GetTimestamp().Value);
            if (min != TimeSpan.Zero)
            {
                foreach (var member in members)
                    member.SetTimestamp(member.GetTimestamp() - min);
            }
        }
    }

    /// <summary>
    /// One opened video file, together with the offset, group and quality that DifferenceOffset
    /// assigns to it.
    /// </summary>
    private sealed class VideoSource2 : IDisposable
    {
        private readonly FrameReader reader;
        private readonly string path;
        private readonly int length;
        private readonly double framesPerSec;
        private readonly AudioWaveProvider clock;
        private KeyedValueIndex frameInfo;
        private TimeSpan? timestamp;
        private float sharpness;
        private int extent;
        /// <summary>
        /// Stays −1, with no timestamp, for records that appear in no chosen span.
        /// </summary>
        private int group = -1;

        public VideoSource2(string path)
        {
            this.path = path;
            // If any later step in the constructor throws, the stream is disposed here before the
            // exception is rethrown.
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                reader = new FrameReader(stream, true);
                length = reader.FrameCount;
                framesPerSec = reader.GetRecordingInfo().FramesPerSecond;
                clock = new AudioWaveProvider(reader);
            }
            catch (Exception)
            {
                stream.Dispose();
                throw;
            }
        }

        public string GetPath() => path;
        public int FrameCount => length;
        public double FramesPerSecond => framesPerSec;
        public AudioWaveProvider GetClock() => clock;
        public KeyedValueIndex GetFrameInfo() => frameInfo;
        private void SetFrameInfo(KeyedValueIndex value) => frameInfo = value;
        public TimeSpan? GetTimestamp() => timestamp;
        public void SetTimestamp(TimeSpan? value) => timestamp = value;
        public int GetGroup() => group;
        public void SetGroup(int value) => group = value;
        public float GetSharpness() => sharpness;
        public void SetSharpness(float value) => sharpness = value;
        public int GetExtent() => extent;
        public void SetExtent(int value) => extent = value;
        public DetailLevel GetQuality() => Thresholds.Classify(GetSharpness(), GetExtent());

        public TimingOptions ToSelectedFrame()
        {
            if (!GetTimestamp().HasValue)
                return default(TimingOptions);

            var seconds = GetTimestamp().Value;
            // Rounds with Math.Round's default midpoint rule; for example, 2.5 s at 29.97 fps
            // gives 74.925, which rounds to frame 75. Unplaced records and frames outside
            // 0..FrameCount−1 return the default TimingOptions.
            var frame = (int)Math.Round(seconds.TotalSeconds * FramesPerSecond);
            if (frame < 0 || frame >= FrameCount)
                return default(TimingOptions);

            return new TimingOptions(GetTimestamp(), frame, GetGroup(), GetQuality());
        }

        public void Dispose()
        {
            reader.Dispose();
        }

        public void LoadFrameInfo()
        {
            SetFrameInfo(OnsetDetector.DetectOnsets(GetClock()));
        }
    }
}
