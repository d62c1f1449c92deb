/*
 * Merges several recorded frame archives into one output stream, aligning the frames of every
 * other reader to those of a chosen main reader by timestamp. The constructor opens one session
 * per input stream and picks the main reader. LoadAll then extends the main reader's header and
 * skeleton parts with the other readers' tracks and builds a sorted SyncEntry list that maps each
 * output group and slot to a source reader, track and sample. Callers then call TrySync
 * repeatedly; each call writes one output frame, and the last call also remaps tracking IDs and
 * writes the trailer. A single lock serialises TrySync and Dispose, while volatile progress
 * counters can be read without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using cytaRia;
using zalleLixSkeletonModels;
using zalleLixMath;
using System.IO;

sealed class MultiStreamSynchronizer : IDisposable
{
	#region Структуры данных
	readonly IFrameSession[] readers;
	/// <summary>
	/// The offset for a reader is added to every timestamp read from that reader, both for
	/// alignment and for output; when none are given, each reader gets zero.
	/// </summary>
	readonly TimeSpan[] timeOffsets;
	readonly OutputWriter header;
	readonly int mainReaderIndex;

	/// <summary>
	/// For each reader, this is the segment index whose item timestamps GetFrameTime uses, or -1
	/// when that reader has no Infrared or Color segment.
	/// </summary>
	readonly int[] skeletonIndexes;
	readonly int frameCount;
	Record headerBody;
	SerializedEntries headerBodyParts;
	/// <summary>
	/// This running count of Color items already in the header lets AddSamples pad with nulls for
	/// items that came before any sample data.
	/// </summary>
	int sampleCount;
	/// <summary>
	/// For each reader, this holds the reader's GetLength value at each submitted frame, or -1 when
	/// the reader was invalid; writeTrackingIDs consumes it.
	/// </summary>
	readonly List<int>[] partIndexes;
	/// <summary>
	/// These fields are volatile so that the progress getters can be polled from another thread
	/// without taking the lock.
	/// </summary>
	volatile int currentFrame;
	volatile int lastBlockCount;
	volatile int outputSizeMb;
	readonly object locker = new object();
	List<SyncEntry> syncEntries = new List<SyncEntry>();
	#endregion

	static readonly TraceWriter trace = new TraceWriter(StringLookup.Get(-1322491385));

	#region Конструкторы
	public MultiStreamSynchronizer(IEnumerable<Stream> readerStreams, Stream outputStream, IEnumerable<TimeSpan> timeOffsets = null)
	{
		this.readers = readerStreams.Select(add => new ArchiveReader(add, true)).ToArray();
		this.header = new OutputWriter(outputStream);
		this.timeOffsets = timeOffsets != null ? timeOffsets.ToArray() : Enumerable.Repeat(TimeSpan.Zero, readers.Length).ToArray();
		this.skeletonIndexes = readers.Select(m => GetScore(m)).ToArray();
		this.mainReaderIndex = GetMainReaderIndex(readers);
		IFrameSession reader = readers[this.mainReaderIndex];
		this.frameCount = reader.GetFrameCount();
		this.headerBody = new Record(reader.GetVideoFrame());
		this.headerBodyParts = new SerializedEntries(reader.GetSkeletonFrames());
		// Each list is pre-sized to the largest frame count, because submitFrames appends one
		// value per output frame.
		partIndexes = Enumerable.Range(0, readers.Length).Select(a => new List<int>(readers.Max(r => r.GetFrameCount()))).ToArray();
		// This must run last, because it appends to headerBody and headerBodyParts and needs
		// mainReaderIndex.
		LoadAll();
	}
	#endregion

	#region Реализации вспомагательных функций
	/// <summary>
	/// Preference order: the first Master reader if it has a Depth segment or a prefixed source
	/// name; otherwise the first reader with any Depth segment; otherwise the first Master reader;
	/// otherwise 0.
	/// </summary>
	static int GetMainReaderIndex(IReadOnlyList<IFrameSession> readers)
	{
		var selected = readers.Select((a, i) => new { Index = i, Frame = a.GetVideoFrame() }).FirstOrDefault(a => a.Frame.GetFrameInfo() == ChannelInfo.Master);
		if (selected != null)
		{
			if (
				selected.Frame.GetSegments().Any(s => s.GetFormat() == TrackKind.Depth) ||
				Record.HasPrefix(selected.Frame.GetSourceName()))
			{
				return selected.Index;
			}
		}
		var selected2 = readers.Select((a, i) => new { Index = i, Segments = a.GetVideoFrame().GetSegments() }).
			FirstOrDefault(a => a.Segments.Any(s => s.GetFormat() == TrackKind.Depth));
		if (selected2 == null)
		{
			if (selected == null)
			{
				return 0;
			}
			return selected.Index;
		}
		return selected2.Index;
	}

        /// <summary>
        /// Returns the last Infrared segment index, or failing that the first Color index. For
        /// example, [Color, Depth, Infrared] gives 0, then 2; [Color, Color] stays 0.
        /// </summary>
        static int GetScore(IFrameSession a)
        {
            int score = -1;
            IReadOnlyList<IFrameContainer> frames = a.GetVideoFrame().GetSegments();
            for (int i = 0; i < Enumerable.Count(frames); i++)
            {
                IFrameContainer f = Enumerable.ElementAt(frames, i);
                if (f.GetFormat() == TrackKind.Infrared || (f.GetFormat() == TrackKind.Color && score < 0))
                {
                    score = i;
                }
            }
            return score;
        }

	public void Dispose()
	{
		// Taking the lock keeps disposal from interleaving with a TrySync in progress.
		lock (locker)
		{
			foreach (IFrameSession a in readers)
			{
				a.Dispose();
			}
			header.Dispose();
		}
	}

	public int GetFrameCount()
	{
		int result = frameCount;
		return result;
	}

	public int GetProcessedFrames()
	{
		int result = currentFrame;
		return result;
	}

	public int GetLastBlockCount()
	{
		int result = lastBlockCount;
		return result;
	}

	public int GetOutputSizeMb()
	{
		int result = outputSizeMb;
		return result;
	}

	/// <summary>
	/// This is true only for two or more readers with exactly one Master, all others Subordinate,
	/// and one shared source name.
	/// </summary>
	public bool HasUniqueDevice()
	{
		if (readers.Length > 1 && readers.Count(a => a.GetVideoFrame().GetFrameInfo() == ChannelInfo.Master) == 1 && readers.Count(a => a.GetVideoFrame().GetFrameInfo() == ChannelInfo.Subordinate) == readers.Length-1)
		{
			return readers.Select(a => a.GetVideoFrame().GetSourceName()).Distinct().Count()==1;
		}
		return false;
	}

	/// <summary>
	/// Returns true while frames remain. If the main frame is not ready, or a secondary reader
	/// fails, no frame is written, but currentFrame still advances unless a reader reports an
	/// IOException.
	/// </summary>
	public bool TrySync()
	{
		bool result = default(bool);
		int index;
		bool a;
		lock (locker)
		{
			if (currentFrame >= frameCount)
			{
				return false;
			}
			if (currentFrame == 0)
			{
				// The header is written once, before the first frame, and already includes every
				// track merged by LoadAll.
				header.WriteHeader(headerBody);
			}
			a = readers[mainReaderIndex].IsFrameReady(GetProcessedFrames());
			if (a)
			{
				TimeSpan? mainFrameTime = GetFrameTime(mainReaderIndex);
				for (index = 0; index < readers.Length; index++)
				{
					if (index != mainReaderIndex)
					{
						a = loadOtherReadersFrames(index, mainFrameTime);
						if (!a)
						{
							// The first secondary reader that cannot load stops the loop, and a
							// stays false, so the whole frame is skipped.
							break;
						}
					}
				}
			}
			if (a)
			{
				submitFrames();
				lastBlockCount = header.GetBlockCount();
				// The byte count is truncated to whole mebibytes, so 5,500,000 bytes reports 5.
				outputSizeMb = (int)(header.GetBytesWritten() / 1048576L);
			}
			else
			{
				IOException ex = Enumerable.FirstOrDefault(Enumerable.Select(readers, a2 => a2.GetReader().GetError()),
					(IOException a2) => a2 != null);
				if (ex != null)
				{
					throw ex;
				}
			}
			currentFrame += 1;
			// Reaching the final frame triggers the tracking ID remap and the trailer, and the
			// method returns false.
			if (currentFrame == frameCount)
			{
				writeTrackingIDs();
				header.WriteTrailer(headerBodyParts);
				result = false;
			}
			else
			{
				result = true;
			}
		}
		return result;
	}
	#endregion

	#region Вспомагательные и приватные функции
	void LoadAll()
	{
		AddMainEntries();
		for (int i = 0; i < readers.Length; i++)
		{
			if (i != mainReaderIndex)
			{
				AddReaderEntries(i);
			}
		}
		// The key sorts by group, then slot; for example, group 1 slot 3 gives 1003, which comes
		// after group 0 slot 999.
		syncEntries = syncEntries.OrderBy(e => e.Group * 1000 + e.Slot).ToList();
	}

	/// <summary>
	/// Adds one entry per child of each main chunk, with the group equal to the track and the slot
	/// equal to the sample. Color children are counted into sampleCount.
	/// </summary>
	void AddMainEntries()
	{
		for (int i = 0; i < headerBody.Entries.Count; i++)
		{
			ChunkNode chunk = headerBody.Entries[i];
			if (chunk.GetFormat() == TrackKind.Color)
			{
				sampleCount += chunk.children.Count;
			}
			for (int j = 0; j < chunk.children.Count; j++)
			{
				SyncEntry entry = default(SyncEntry);
				entry.Group = i;
				entry.Slot = j;
				entry.Reader = mainReaderIndex;
				entry.Track = i;
				entry.Sample = j;
				syncEntries.Add(entry);
			}
		}
	}

	/// <summary>
	/// Finds the header chunk matching each segment's format. A missing Color or Infrared chunk
	/// throws; any other missing format gets a new chunk and a skeleton record set. Depth segments
	/// add no entries, so depth always comes from the main reader.
	/// </summary>
	void AddReaderEntries(int index)
	{
		IFrameSession reader = readers[index];
		IVideoFrame frame = reader.GetVideoFrame();
		ISkeletonBatch skeletons = reader.GetSkeletonFrames();
		int segmentCount = frame.GetSegments().Count();
		for (int i = 0; i < segmentCount; i++)
		{
			IFrameContainer segment = frame.GetSegments().ElementAt(i);
			// The skeleton group is taken at the same index as the video segment.
			ISkeletonGroup skeletonGroup = skeletons.GetSkeletons().ElementAt(i);
			ChunkNode chunk = headerBody.Entries.FirstOrDefault(c => c.GetFormat() == segment.GetFormat());
			if (chunk == null)
			{
				if (segment.GetFormat() == TrackKind.Color || segment.GetFormat() == TrackKind.Infrared)
				{
					throw new InvalidDataException(StringLookup.Get(-1322491777));
				}
				ChunkNode newChunk = new ChunkNode();
				newChunk.SetId(segment.GetFormat());
				newChunk.SetPayload(segment.GetBytes());
				chunk = newChunk;
				headerBody.Entries.Add(chunk);
				BinaryRecordSet recordSet = new BinaryRecordSet();
				recordSet.SetPayload(skeletonGroup.GetBytes());
				headerBodyParts.items.Add(recordSet);
			}
			// Entries and headerBodyParts.items are parallel lists, so a chunk's index also
			// selects its skeleton records.
			int group = headerBody.Entries.IndexOf(chunk);
			BinaryRecordSet records = headerBodyParts.items[group];
			if (chunk.GetFormat() == TrackKind.Color)
			{
				int itemCount = segment.GetItems().Count();
				AddSamples(frame.GetSamples(), itemCount);
				sampleCount += itemCount;
			}
			if (chunk.GetFormat() != TrackKind.Depth)
			{
				int itemCount = segment.GetItems().Count();
				for (int j = 0; j < itemCount; j++)
				{
					// Secondary items are appended after the existing children, so their slots
					// continue from the current count.
					int slot = chunk.children.Count;
					chunk.children.Add(new MetadataRecord(segment.GetItems().ElementAt(j)));
					records.Records.Add(new SerializedData(skeletonGroup.GetMembers().ElementAt(j)));
					SyncEntry entry = default(SyncEntry);
					entry.Group = group;
					entry.Slot = slot;
					entry.Reader = index;
					entry.Track = i;
					entry.Sample = j;
					syncEntries.Add(entry);
				}
			}
		}
	}

	/// <summary>
	/// The first time samples are added, this pads with sampleCount nulls before appending count
	/// values, with null beyond the input's end. For example, with sampleCount 2, count 3 and
	/// samples [0.1], the result is [null, null, 0.1, null, null].
	/// </summary>
	void AddSamples(IEnumerable<double?> samples, int count)
	{
		if (!ByteArrayComparer.HasItems(headerBody.Samples))
		{
			if (!samples.Any())
			{
				return;
			}
			for (int i = 0; i < sampleCount; i++)
			{
				headerBody.Samples.Add(null);
			}
		}
		for (int i = 0; i < count; i++)
		{
			headerBody.Samples.Add(samples.ElementAtOrDefault(i));
		}
	}

	/// <summary>
	/// Gives the reader's time minus the main time, in seconds, so a positive value means the
	/// reader is ahead. It is null if either time is unknown.
	/// </summary>
	private double? GetDelta(int reader, TimeSpan? frameTime)
	{
		if (!frameTime.HasValue)
		{
			return null;
		}
		TimeSpan? readerTime = GetFrameTime(reader);
		if (!readerTime.HasValue)
		{
			return null;
		}
		return (readerTime.Value - frameTime.Value).TotalSeconds;
	}

	/// <summary>
	/// Advances one secondary reader to the frame nearest the main time. It returns false only when
	/// ReadNext or a needed Rewind fails.
	/// </summary>
	private bool loadOtherReadersFrames(int reader, TimeSpan? frameTime)
	{
		IFrameSession session = readers[reader];
		if (!frameTime.HasValue)
		{
			return session.ReadNext();
		}
		// At 30 fps, this threshold is 0.05 s.
		double threshold = 1.5 / headerBody.GetFrameRate(); //1.5 * target frameTime in sec
		double? previous = null;
		double? delta = null;
		if (session.GetReader().IsValid())
		{
			delta = GetDelta(reader, frameTime);
			// A reader already ahead by more than the threshold keeps its current frame without
			// reading.
			if (delta.HasValue && delta.Value > threshold)
			{
				trace.Information(StringLookup.Get(-1322491371), reader, session.GetReader().GetLength(), delta, frameTime);
				return true;
			}
			previous = delta;
			if (!session.ReadNext())
			{
				return false;
			}
			delta = GetDelta(reader, frameTime);
			if (!delta.HasValue || delta.Value >= -threshold)
			{
				if (previous.HasValue && delta.HasValue && delta.Value > threshold)
				{
					// If the step jumped far ahead and away from the previous frame, it rewinds to
					// that previous frame.
					if (Math.Abs(delta.Value) > Math.Abs(previous.Value))
					{
						trace.Information(StringLookup.Get(-1322491006), reader, session.GetReader().GetLength(), delta, previous, frameTime);
						return session.Rewind();
					}
				}
				return true;
			}
			trace.Information(StringLookup.Get(-1322491033), reader, session.GetReader().GetLength(), delta, frameTime);
		}
		// This is the catch-up path: it reads until the reader is no longer behind or its time is
		// unknown.
		do
		{
			previous = delta;
			if (!session.ReadNext())
			{
				return false;
			}
			delta = GetDelta(reader, frameTime);
		}
		while (delta.HasValue && delta.Value < 0d);
		// If the overshoot is farther than the last behind frame, it rewinds and keeps the closer
		// frame.
		if (previous.HasValue && delta.HasValue && Math.Abs(delta.Value) > Math.Abs(previous.Value))
		{
			if (!session.Rewind())
			{
				return false;
			}
			delta = previous;
		}
		trace.Information(StringLookup.Get(-1322491698), reader, frameTime, session.GetReader().GetLength(), delta);
		return true;
	}

	/// <summary>
	/// For every entry, it remaps the skeleton record at its group and slot using that reader's
	/// per-frame positions, with a remapper chosen by track format.
	/// </summary>
	private void writeTrackingIDs()
	{
		TrackRemapper remapper = new TrackRemapper();
		foreach (SyncEntry j in this.syncEntries)
		{
			ChunkNode chunk = headerBody.Entries[j.Group];
			remapper.ForKind(chunk.GetFormat()).Remap(headerBodyParts.items[j.Group].Records[j.Slot], partIndexes[j.Reader]);
		}
	}

	private void submitFrames()
	{
		// Reader positions are recorded for every frame, including invalid ones as -1, so each
		// partIndexes list keeps one value per submitted frame.
		for (int index = 0; index < readers.Length; index++)
		{
			IFrameReader frameReader = readers[index].GetReader();
			int length = frameReader != null && frameReader.IsValid() ? frameReader.GetLength() : -1;
			partIndexes[index].Add(length);
		}
		header.BeginFrame();
		int last = -1;
		foreach (SyncEntry j in this.syncEntries)
		{
			// This relies on syncEntries being sorted by group, so each group opens and closes
			// exactly once per frame.
			if (last != j.Group)
			{
				if (last >= 0)
				{
					header.EndGroup();
				}
				last = j.Group;
				header.BeginGroup(last);
			}
			IFrameReader source = readers[j.Reader].GetReader();
			int offset, size;
			source.Locate(j.Track, j.Sample, out offset, out size);
			header.WriteChunk(j.Slot, source.GetBytes(), size, offset);
			TimeSpan? timeSpan = source.GetTimestamp(j.Track, j.Sample);
			if (timeSpan.HasValue)
			{
				TimeSpan timeOffset = timeOffsets[j.Reader];
				header.WriteTimestamp(j.Slot, timeSpan.Value + timeOffset);
			}
		}
		if (last >= 0)
		{
			header.EndGroup();
		}
		header.EndFrame();
	}

	/// <summary>
	/// Returns the latest timestamp among the reference track's items plus the reader's offset. It
	/// is null if the reader is invalid, has no reference track, or has no timestamps.
	/// </summary>
	TimeSpan? GetFrameTime(int index)
	{
		IFrameSession reader = readers[index];
		IFrameReader value = reader.GetReader();
		if (!value.IsValid())
		{
			return default(TimeSpan?);
		}
		int track = skeletonIndexes[index];
		if (track < 0)
		{
			return default(TimeSpan?);
		}
		int count = reader.GetVideoFrame().GetSegments().ElementAt(track).GetItems().Count();
		TimeSpan? latest = default(TimeSpan?);
		for (int i = 0; i < count; i++)
		{
			TimeSpan? time = value.GetTimestamp(track, i);
			if (time.HasValue)
			{
				if (!latest.HasValue || latest.Value < time.Value)
				{
					latest = time;
				}
			}
		}
		if (latest.HasValue)
		{
			latest = latest.Value + timeOffsets[index];
		}
		return latest;
	}
	#endregion

	/// <summary>
	/// Group and Slot give the output position; Reader, Track and Sample give the source item.
	/// </summary>
	private struct SyncEntry
	{
		public int Group;
		public int Slot;
		public int Reader;
		public int Track;
		public int Sample;
	}
}
