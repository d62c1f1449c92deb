/*
 * Merges several recorded frame streams into one output stream, using one chosen base source's
 * metadata and item set as the output layout. At construction every other source's tracks are
 * appended into segments of the same kind, or into new segments, and a FrameRef list maps each
 * output group and item back to a source's own track and entry. Callers then call
 * TryWriteNextFrame until it returns false. Each call writes the header on the first frame, aligns
 * the other sources to the base by timestamp, copies every referenced frame's bytes, and on the
 * last frame writes the sample indices and the index. All writing and disposal run under one lock,
 * and the volatile counters report progress to other threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cytaRia;

internal sealed class MultiStreamWriter : IDisposable
{
    private static readonly TraceWriter s_traceWriter = new TraceWriter(EncryptedResourceLoader.GetString(382290511));

    /// <summary>
    /// Indexed in input order; m_timeShifts, m_videoTrackIndices and m_sampleCounts use the same
    /// index.
    /// </summary>
    private readonly IFrameSource[] m_sources;
    /// <summary>
    /// Added to every timestamp read from the matching source; zero for each source when none are
    /// given.
    /// </summary>
    private readonly TimeSpan[] m_timeShifts;
    private readonly FrameStreamWriter m_writer;
    private readonly int m_baseSourceIndex;
    /// <summary>
    /// Per source, the track whose timestamps drive alignment, or -1 when the source has no Depth
    /// or Color track.
    /// </summary>
    private readonly int[] m_videoTrackIndices;
    private readonly int m_frameCount;
    private CaptureMetadata m_metadata;
    private ItemSet m_itemSet;
    /// <summary>
    /// Running total of Color entries in the merged layout, used by AppendFrameTimes to pad Samples
    /// to the right position.
    /// </summary>
    private int m_colorFrameCount;
    /// <summary>
    /// Per source, one entry per written frame holding that reader's sample count at the time, or
    /// -1 when the reader was not ready.
    /// </summary>
    private readonly List<int>[] m_sampleCounts;

    /// <summary>
    /// Written under m_syncRoot but read without it by the getters, so they are volatile.
    /// </summary>
    private volatile int m_framesWritten;
    private volatile int m_entryCount;
    private volatile int m_megabytesWritten;

    private readonly object m_syncRoot = new object();
    private List<FrameRef> m_frameRefs = new List<FrameRef>();

    public MultiStreamWriter(IEnumerable<Stream> readerStreams, Stream outputStream,
        IEnumerable<TimeSpan> readerTimeShifts = null)
    {
        m_sources = readerStreams.Select(a => new FrameReader(a, true)).ToArray();
        m_writer = new FrameStreamWriter(outputStream);
        m_timeShifts = readerTimeShifts != null ? readerTimeShifts.ToArray() :
            Enumerable.Repeat(TimeSpan.Zero, m_sources.Length).ToArray();
        m_videoTrackIndices = m_sources.Select(a => GetVideoTrackIndex(a)).ToArray();
        // The base source must be chosen before the metadata, item set and frame count are taken
        // from it.
        m_baseSourceIndex = GetBaseSourceIndex(m_sources);
        var baseSource = m_sources[m_baseSourceIndex];
        m_frameCount = baseSource.FrameCount;
        m_metadata = new CaptureMetadata(baseSource.GetRecordingInfo());
        m_itemSet = new ItemSet(baseSource.GetFrameReader());
        m_sampleCounts = Enumerable.Range(0, m_sources.Length).Select(i => CreateSampleList(i)).ToArray();
        // Must run last: it appends other sources' segments and items to the metadata and item set
        // built just above.
        BuildFrameRefs();
    }

    /// <summary>
    /// Prefers the video source when it carries sound or its recording id has the metadata prefix,
    /// then any source with a sound track, then the video source, and finally source 0.
    /// </summary>
    private static int GetBaseSourceIndex(IReadOnlyList<IFrameSource> sources)
    {
        // Here the video source is the first source whose settings are DistributedMasterReference.
        // Example: for [child with sound, master without sound or prefix], the master fails the
        // check below, and index 0 is returned as the first source with sound.
        var videoSource = sources
            .Select((a, i) => new Pair3<int, IRecordingInfo>(i, a.GetRecordingInfo()))
            .FirstOrDefault(a => a.GetSecond().GetSettings() == CaptureOptions.DistributedMasterReference);
        if (videoSource != null)
        {
            if (videoSource.GetSecond().GetFrameEntries().Any(a => a.GetFrameInfo() == SensorType.Sound) ||
                CaptureMetadata.StartsWithPrefix(videoSource.GetSecond().GetRecordingId()))
                return videoSource.GetFirst();
        }
        var soundSource = sources
            .Select((a, i) => new Pair10<int, IReadOnlyList<IFrameSourceInfo>>(i, a.GetRecordingInfo().GetFrameEntries()))
            .FirstOrDefault(a => a.GetSecond().Any(t => t.GetFrameInfo() == SensorType.Sound));
        if (soundSource == null)
        {
            if (videoSource == null)
                return 0;
            return videoSource.GetFirst();
        }
        return soundSource.GetFirst();
    }

    private static int GetVideoTrackIndex(IFrameSource source)
    {
        int index = -1;
        var streamTracks = source.GetRecordingInfo().GetFrameEntries();
        int count = streamTracks.Count;
        for (int i = 0; i < count; i++)
        {
            var streamTrack = streamTracks.ElementAt(i);
            // && binds tighter than ||, so every Depth track overwrites the index, while a Color
            // track is taken only if nothing was found yet. Example: [Color, Sound, Depth] gives 0
            // and then 2; [Depth, Color] stays 0.
            if (streamTrack.GetFrameInfo() == SensorType.Depth ||
                streamTrack.GetFrameInfo() == SensorType.Color && index < 0)
                index = i;
        }
        return index;
    }

    public void Dispose()
    {
        // Taking the lock keeps disposal from running in the middle of a frame write.
        lock (m_syncRoot)
        {
            foreach (var source in m_sources)
                source.Dispose();
            m_writer.Dispose();
        }
    }

    #region properties

    public int FrameCount
    {
        get { return m_frameCount; }
    }

    #endregion

    public int GetFramesWritten()
    {
        return m_framesWritten;
    }

    public int GetEntriesWritten()
    {
        return m_entryCount;
    }

    public int GetMegabytesWritten()
    {
        return m_megabytesWritten;
    }

    public bool IsHomogeneous()
    {
        // True only with two or more sources, exactly one master and every other source
        // relative-on-child, all sharing a single recording id.
        if (m_sources.Length > 1 &&
            m_sources.Count(a => a.GetRecordingInfo().GetSettings() == CaptureOptions.DistributedMasterReference) == 1 &&
            m_sources.Count(a => a.GetRecordingInfo().GetSettings() == CaptureOptions.DistributedRelativeOnChild) == m_sources.Length - 1)
        {
            return m_sources.Select(a => a.GetRecordingInfo().GetRecordingId()).Distinct().Count() == 1;
        }
        return false;
    }

    public bool TryWriteNextFrame()
    {
        lock (m_syncRoot)
        {
            // Every frame has been handled, so further calls do nothing.
            if (m_framesWritten >= m_frameCount)
                return false;

            if (m_framesWritten == 0)
                m_writer.WriteHeader(m_metadata);

            // The base source is checked at the index of the next frame; if no frame is available
            // there, alignment is skipped and the frame is not written.
            bool isAligned = m_sources[m_baseSourceIndex].IsFrameAvailable(GetFramesWritten());
            if (isAligned)
            {
                // May be null, in which case AlignSource only checks that each other source is
                // open.
                TimeSpan? baseTimestamp = GetLatestTimestamp(m_baseSourceIndex);
                for (int i = 0; i < m_sources.Length; i++)
                {
                    if (i == m_baseSourceIndex)
                        continue;
                    // Alignment stops at the first source that cannot be aligned.
                    isAligned = AlignSource(i, baseTimestamp);
                    if (!isAligned)
                        break;
                }
            }

            if (isAligned)
            {
                WriteFrame();
                m_entryCount = m_writer.GetEntryCount();
                // Integer division truncates, so 3,500,000 bytes reports as 3.
                m_megabytesWritten = (int)(m_writer.GetByteCount() / 1048576L);
            }
            else
            {
                // A frame that could not be aligned is skipped silently unless some reader has
                // recorded an IOException, which is rethrown.
                IOException error = m_sources
                    .Select(a => a.GetFrameData().GetError())
                    .FirstOrDefault(a => a != null);
                if (error != null)
                    throw error;
            }

            // Counted whether or not the frame was written, so the loop always ends after
            // m_frameCount calls.
            m_framesWritten++;
            if (m_framesWritten == m_frameCount)
            {
                WriteSampleIndices();
                m_writer.WriteIndex(m_itemSet);
                // The final call writes the sample indices and the index and also returns false.
                return false;
            }
            return true;
        }
    }

    private void WriteSampleIndices()
    {
        ModelFactory factory = new ModelFactory();
        // Every merged item gets a model for its segment's kind, applied with the per-frame sample
        // counts of the source the item came from.
        foreach (FrameRef frameRef in m_frameRefs)
        {
            ConfigBlock segment = m_metadata.Segments[frameRef.GroupIndex];
            factory.Create(segment.GetFrameInfo()).Apply(
                m_itemSet.Items[frameRef.GroupIndex].Items[frameRef.ItemIndex],
                m_sampleCounts[frameRef.SourceIndex]);
        }
    }

    private double? GetTimeOffsetSeconds(int sourceIndex, TimeSpan? baseTimestamp)
    {
        if (!baseTimestamp.HasValue)
            return null;
        TimeSpan? timestamp = GetLatestTimestamp(sourceIndex);
        if (!timestamp.HasValue)
            return null;
        // Positive when the source's latest frame is later than the base; base 10.00 s and source
        // 10.05 s give 0.05.
        return (timestamp.Value - baseTimestamp.Value).TotalSeconds;
    }

    private TimeSpan? GetLatestTimestamp(int sourceIndex)
    {
        var source = m_sources[sourceIndex];
        ITimedDataReader frameData = source.GetFrameData();
        if (!frameData.IsReady())
            return null;
        int trackIndex = m_videoTrackIndices[sourceIndex];
        if (trackIndex < 0)
            return null;
        // Scans every entry of the video track for the largest timestamp instead of taking the
        // last one. Example: 1.0, null, 1.2 with a shift of 0.5 gives 1.7.
        int frameCount = source.GetRecordingInfo().GetFrameEntries().ElementAt(trackIndex).GetFrameList().Count();
        TimeSpan? latest = null;
        for (int i = 0; i < frameCount; i++)
        {
            TimeSpan? timestamp = frameData.GetTimestamp(trackIndex, i);
            if (timestamp.HasValue && (!latest.HasValue || latest.Value < timestamp.Value))
                latest = timestamp;
        }
        if (latest.HasValue)
            latest = latest.Value + m_timeShifts[sourceIndex];
        return latest;
    }

    private bool AlignSource(int sourceIndex, TimeSpan? baseTimestamp)
    {
        var source = m_sources[sourceIndex];
        if (!baseTimestamp.HasValue)
            return source.IsOpen();

        // One and a half frame periods; at 30 fps this is 0.05 s.
        double tolerance = 1.5 / m_metadata.FramesPerSecond;
        double? previousOffset = null;
        double? offset = null;
        if (source.GetFrameData().IsReady())
        {
            offset = GetTimeOffsetSeconds(sourceIndex, baseTimestamp);
            // A source already ahead of the base by more than the tolerance is accepted without
            // calling IsOpen.
            if (offset.HasValue && offset.Value > tolerance)
            {
                s_traceWriter.Information(EncryptedResourceLoader.GetString(382290525),
                    sourceIndex, source.GetFrameData().GetSampleCount(), offset, baseTimestamp);
                return true;
            }
            previousOffset = offset;
            if (!source.IsOpen())
                return false;
            // The offset is measured again after each IsOpen call, and a false IsOpen ends
            // alignment as failed.
            offset = GetTimeOffsetSeconds(sourceIndex, baseTimestamp);
            if (!offset.HasValue || offset.Value >= -tolerance)
            {
                // If the new offset is past the tolerance and further from zero than before, the
                // source is accepted only while IsRecording is true.
                if (previousOffset.HasValue && offset.HasValue && offset.Value > tolerance &&
                    Math.Abs(offset.Value) > Math.Abs(previousOffset.Value))
                {
                    s_traceWriter.Information(EncryptedResourceLoader.GetString(382293452),
                        sourceIndex, source.GetFrameData().GetSampleCount(), offset, previousOffset, baseTimestamp);
                    return source.IsRecording();
                }
                return true;
            }
            // Still behind by more than the tolerance, so the loop below keeps going until the
            // offset is no longer negative. A reader that was not ready reaches the loop directly,
            // with both offsets null.
            s_traceWriter.Information(EncryptedResourceLoader.GetString(382293359),
                sourceIndex, source.GetFrameData().GetSampleCount(), offset, baseTimestamp);
        }

        do
        {
            previousOffset = offset;
            if (!source.IsOpen())
                return false;
            offset = GetTimeOffsetSeconds(sourceIndex, baseTimestamp);
        } while (offset.HasValue && offset.Value < 0d);

        // The last step overshot: e.g. offsets -0.3, -0.1, then +0.15 stop the loop, and since
        // |0.15| > |-0.1| IsRecording must be true and -0.1 is the value logged.
        if (previousOffset.HasValue && offset.HasValue && Math.Abs(offset.Value) > Math.Abs(previousOffset.Value))
        {
            if (!source.IsRecording())
                return false;
            offset = previousOffset;
        }
        s_traceWriter.Information(EncryptedResourceLoader.GetString(382293240),
            sourceIndex, baseTimestamp, source.GetFrameData().GetSampleCount(), offset);
        return true;
    }

    private void WriteFrame()
    {
        // Sample counts are recorded before the bytes for every source, so each list gains exactly
        // one entry per written frame.
        for (int i = 0; i < m_sources.Length; i++)
        {
            ITimedDataReader frameData = m_sources[i].GetFrameData();
            int sampleCount = frameData != null && frameData.IsReady() ? frameData.GetSampleCount() : -1;
            m_sampleCounts[i].Add(sampleCount);
        }

        m_writer.BeginFrame();
        int groupIndex = -1;
        foreach (FrameRef frameRef in m_frameRefs)
        {
            // m_frameRefs is sorted by group, so each group is opened once and closed before the
            // next begins.
            if (groupIndex != frameRef.GroupIndex)
            {
                if (groupIndex >= 0)
                    m_writer.EndFrameData();
                groupIndex = frameRef.GroupIndex;
                m_writer.BeginFrameData(groupIndex);
            }
            ITimedDataReader frameData = m_sources[frameRef.SourceIndex].GetFrameData();
            int length, offset;
            // Bytes and timestamps are read with the source's own track and entry indices but
            // written at the merged item index.
            frameData.GetRange(frameRef.OriginalGroupIndex, frameRef.OriginalItemIndex, out length, out offset);
            m_writer.WriteFrameBytes(frameRef.ItemIndex, frameData.GetRawData(), offset, length);
            TimeSpan? timestamp = frameData.GetTimestamp(frameRef.OriginalGroupIndex, frameRef.OriginalItemIndex);
            if (timestamp.HasValue)
                m_writer.RecordFrameDuration(frameRef.ItemIndex, timestamp.Value + m_timeShifts[frameRef.SourceIndex]);
        }
        if (groupIndex >= 0)
            m_writer.EndFrameData();
        m_writer.EndFrame();
    }

    private void BuildFrameRefs()
    {
        AddBaseSegments();
        for (int i = 0; i < m_sources.Length; i++)
        {
            if (i != m_baseSourceIndex)
                AddSourceSegments(i);
        }
        // The key orders by group and then by item as long as item indices stay below 1000; group
        // 2, item 5 gives 2005.
        m_frameRefs = m_frameRefs.OrderBy(a => a.GroupIndex * 1000 + a.ItemIndex).ToList();
    }

    private void AddBaseSegments()
    {
        for (int i = 0; i < m_metadata.Segments.Count; i++)
        {
            ConfigBlock segment = m_metadata.Segments[i];
            if (segment.GetFrameInfo() == SensorType.Color)
                m_colorFrameCount += segment.Entries.Count;
            for (int j = 0; j < segment.Entries.Count; j++)
            {
                // Base items map to themselves, because the output layout starts as the base
                // source's layout.
                m_frameRefs.Add(new FrameRef
                {
                    GroupIndex = i,
                    ItemIndex = j,
                    SourceIndex = m_baseSourceIndex,
                    OriginalGroupIndex = i,
                    OriginalItemIndex = j
                });
            }
        }
    }

    private void AddSourceSegments(int sourceIndex)
    {
        var source = m_sources[sourceIndex];
        IRecordingInfo recordingInfo = source.GetRecordingInfo();
        IFrameListProvider frameLists = source.GetFrameReader();
        int trackCount = recordingInfo.GetFrameEntries().Count();
        for (int i = 0; i < trackCount; i++)
        {
            IFrameSourceInfo streamTrack = recordingInfo.GetFrameEntries().ElementAt(i);
            IChildrenProvider frames = frameLists.GetFrameList().ElementAt(i);
            // Tracks are merged into the first existing segment of the same kind.
            ConfigBlock segment = m_metadata.Segments.FirstOrDefault(a => a.GetFrameInfo() == streamTrack.GetFrameInfo());
            if (segment == null)
            {
                // Color and Depth tracks must match a base segment; other kinds get a new segment
                // and container, added together so that segment and item set indices stay equal.
                if (streamTrack.GetFrameInfo() == SensorType.Color || streamTrack.GetFrameInfo() == SensorType.Depth)
                    throw new InvalidDataException(EncryptedResourceLoader.GetString(382293095));
                segment = new ConfigBlock();
                segment.SetKind(streamTrack.GetFrameInfo());
                segment.SetPayload(streamTrack.GetRawData());
                m_metadata.Segments.Add(segment);
                BinaryContainer container = new BinaryContainer();
                container.SetPayloadBytes(frames.GetRawData());
                m_itemSet.Items.Add(container);
            }
            int groupIndex = m_metadata.Segments.IndexOf(segment);
            BinaryContainer items = m_itemSet.Items[groupIndex];
            if (segment.GetFrameInfo() == SensorType.Color)
            {
                int colorFrames = streamTrack.GetFrameList().Count();
                // Frame times are added before the count grows, so padding in AppendFrameTimes
                // covers only the earlier Color entries.
                AppendFrameTimes(recordingInfo.GetFrameTimes(), colorFrames);
                m_colorFrameCount += colorFrames;
            }
            // Sound tracks add no entries; only their segment is created when missing.
            if (segment.GetFrameInfo() != SensorType.Sound)
            {
                int frameCount = streamTrack.GetFrameList().Count();
                for (int j = 0; j < frameCount; j++)
                {
                    // New items follow the entries already in the segment, so a base segment with
                    // 10 entries gets this source's items from 10 on.
                    int itemIndex = segment.Entries.Count();
                    segment.Entries.Add(new DeviceInfo4(streamTrack.GetFrameList().ElementAt(j)));
                    items.Items.Add(new ByteBlock(frames.GetChildren().ElementAt(j)));
                    m_frameRefs.Add(new FrameRef
                    {
                        GroupIndex = groupIndex,
                        ItemIndex = itemIndex,
                        SourceIndex = sourceIndex,
                        OriginalGroupIndex = i,
                        OriginalItemIndex = j
                    });
                }
            }
        }
    }

    private void AppendFrameTimes(IEnumerable<double?> frameTimes, int count)
    {
        // When Samples has no items yet, a source with no frame times adds nothing. Otherwise one
        // null is added for each Color entry counted so far, so the times line up; 100 base Color
        // frames plus 50 timed ones give 100 nulls and then 50 values.
        if (!CollectionHelpers.ListHasItems(m_metadata.Samples))
        {
            if (!frameTimes.Any())
                return;
            for (int i = 0; i < m_colorFrameCount; i++)
                m_metadata.Samples.Add(null);
        }
        for (int i = 0; i < count; i++)
            m_metadata.Samples.Add(frameTimes.ElementAtOrDefault(i));
    }

    private List<int> CreateSampleList(int sourceIndex)
    {
        // Capacity is preallocated to the largest FrameCount among the sources.
        return new List<int>(m_sources.Max(a => a.FrameCount));
    }

    /// <summary>
    /// Links an output position (group and item in the merged layout) to a source and that source's
    /// own track and entry indices.
    /// </summary>
    private struct FrameRef
    {
        public int GroupIndex;
        public int ItemIndex;
        public int SourceIndex;
        public int OriginalGroupIndex;
        public int OriginalItemIndex;
    }
}
