/*
 * Merges several IFrameSource inputs into one time-aligned IFrameSource with combined metadata,
 * frame lists and per-frame data. AddSource (when it accepts), RemoveSource, Reorder and the
 * offset setters all end in Rebuild. Rebuild picks a master source and shifts each source's
 * timeline so pinned frames coincide. It then builds a table from output frames to each source's
 * nearest frame, regenerates the combined stream list, reloads the current frame and raises the
 * changed event. The nested FrameBuffer reads that table and the owner's slot fields directly, and
 * packs each source's bytes for the current frame into one shared array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cytaRia;

/// <summary>
/// Owns the sources it holds: RemoveSource and Dispose dispose them, so a source passed to
/// AddSource ends its life with this recorder.
/// </summary>
internal sealed class FrameRecorder : IFrameSource, System.IDisposable
{
	/// <summary>
	/// The buffer must exist before Rebuild runs, since Rebuild reads its position or clears it.
	/// With no sources Rebuild takes the ResetState path, which leaves FrameCount at 0 and 30
	/// frames per second.
	/// </summary>
	public FrameRecorder()
	{
		this.sources = new List<FrameRecorder.SourceEntry>();
		CaptureMetadata captureMetadata = new CaptureMetadata();
		captureMetadata.SetSettings(CaptureOptions.JSON);
		this.metadata = captureMetadata;
		this.itemSet = new ItemSet();
		this.slotIndices = new int[3];
		this.masterIndex = -1;
		this.gyroSlot = -1;
		this.soundSlot = -1;
		this.frameMap = new int[0, 0];
		this.buffer = new FrameRecorder.FrameBuffer(this);
		this.Rebuild();
	}
	public void Dispose()
	{
		// Disposes each held source and empties the list without calling Rebuild, so metadata,
		// frame map and changed handlers keep their last state.
		foreach (FrameRecorder.SourceEntry entry in this.sources)
		{
			entry.GetSource().Dispose();
		}
		this.sources.Clear();
	}
	public void AddChangedHandler(System.EventHandler handler)
	{
		// Lock-free add: combines with the delegate just read and swaps it in only if no other
		// thread replaced the field meanwhile; otherwise it retries with the newer value.
		EventHandler current = this.changed;
		EventHandler previous;
		do
		{
			previous = current;
			EventHandler combined = (EventHandler)Delegate.Combine(previous, handler);
			current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.changed, combined, previous);
		}
		while (current != previous);
	}
	public void RemoveChangedHandler(System.EventHandler handler)
	{
		// Same retry loop as AddChangedHandler, using Delegate.Remove; removing a handler that was
		// never added leaves the invocation list unchanged.
		EventHandler current = this.changed;
		EventHandler previous;
		do
		{
			previous = current;
			EventHandler reduced = (EventHandler)Delegate.Remove(previous, handler);
			current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.changed, reduced, previous);
		}
		while (current != previous);
	}
	/// <summary>
	/// Returns the new source's position in the list (the count before adding), or -1 when the
	/// depth check rejects it. channelIndex becomes the SourceEntry's index into each video stream,
	/// and only channel 0 also brings gyro and sound. frameTimes, when given, must hold one
	/// nullable time per source frame, and SourceEntry fills in the null ones.
	/// </summary>
	public int AddSource(IFrameSource source, int channelIndex, System.Nullable<System.TimeSpan>[] frameTimes)
	{
		if (source == null)
		{
			throw new ArgumentNullException(EncryptedResourceLoader.GetString(382291138));
		}
		// Duplicates are found by reference, so the same source object cannot be added twice.
		if (this.sources.Any((FrameRecorder.SourceEntry item) => item.GetSource() == source))
		{
			throw new ArgumentException(EncryptedResourceLoader.GetString(382291159), EncryptedResourceLoader.GetString(382290964));
		}
		if (channelIndex < 0 || channelIndex >= FrameExtensions.GetPreferredChannelCount(source.GetRecordingInfo()))
		{
			throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382290985));
		}
		if (frameTimes != null && frameTimes.Length != source.FrameCount)
		{
			throw new ArgumentException(string.Format(EncryptedResourceLoader.GetString(382291006), frameTimes.Length, source.FrameCount), EncryptedResourceLoader.GetString(382291840));
		}
		int count = this.sources.Count;
		// Building the entry locates its streams and throws NotSupportedException when the source
		// has neither depth nor color. This happens before the depth check, so a source is fully
		// examined even when it is then rejected.
		FrameRecorder.SourceEntry entry = new FrameRecorder.SourceEntry(source, channelIndex, frameTimes);
		// A source whose HasDepth differs from any existing entry's is rejected with -1 and not added;
		// so all sources held at a time agree on HasDepth.
		if (this.sources.Any((FrameRecorder.SourceEntry item) => !item.HasSameDepth(entry)))
		{
			return -1;
		}
		this.sources.Add(entry);
		this.Rebuild();
		return count;
	}
	public void RemoveSource(int index)
	{
		if (index < 0 || index >= this.SourceCount())
		{
			throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382291861));
		}
		// The removed source is disposed here. Later entries shift down one position, so Rebuild
		// also recomputes the master index and the frame-map columns.
		this.sources[index].GetSource().Dispose();
		this.sources.RemoveAt(index);
		this.Rebuild();
	}
	/// <summary>
	/// order[i] names the current index of the source that moves to position i: for A, B, C, order
	/// {2,0,1} gives C, A, B. Position determines frame-map columns, entry order in video streams
	/// and tie-breaking in master selection.
	/// </summary>
	public void Reorder(int[] order)
	{
		if (order == null)
		{
			throw new ArgumentNullException(EncryptedResourceLoader.GetString(382291882));
		}
		if (order.Length != this.SourceCount())
		{
			throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382291903));
		}
		// A distinct count equal to SourceCount, with minimum 0 and maximum SourceCount-1, proves
		// order is a permutation of 0..SourceCount-1.
		if (order.Distinct<int>().Count<int>() != this.SourceCount() || order.Min() != 0 || order.Max() != this.SourceCount() - 1)
		{
			throw new ArgumentException(string.Format(EncryptedResourceLoader.GetString(382291913), EncryptedResourceLoader.GetString(382291954), this.SourceCount() - 1), EncryptedResourceLoader.GetString(382291715));
		}
		// A snapshot is needed because the loop overwrites sources in place while later iterations
		// must still read the old order.
		List<FrameRecorder.SourceEntry> previousOrder = new List<FrameRecorder.SourceEntry>(this.sources);
		for (int i = 0; i < order.Length; i++)
		{
			this.sources[i] = previousOrder[order[i]];
		}
		this.Rebuild();
	}
	public int SourceCount()
	{
		return this.sources.Count;
	}
	/// <summary>
	/// Pins one source at frameIndex, one of its own frames, so that frame lines up with the pinned
	/// frames of other sources; null unpins it.
	/// </summary>
	public void SetSourceOffset(int index, System.Nullable<int> frameIndex)
	{
		this.ApplyFrameIndices(new Tuple<int, System.Nullable<int>>[]
		{
			new Tuple<int, System.Nullable<int>>(index, frameIndex)
		});
	}
	/// <summary>
	/// Element i applies to source i. A shorter array leaves the remaining sources unchanged, while
	/// a longer one throws in ApplyFrameIndices.
	/// </summary>
	public void SetOffsets(System.Nullable<int>[] frameIndices)
	{
		this.ApplyFrameIndices(frameIndices.Select(delegate(System.Nullable<int> frameIndex, int i)
		{
			int sourceIndex = i;
			System.Nullable<int> sourceFrameIndex = frameIndex;
			return new Tuple<int, System.Nullable<int>>(sourceIndex, sourceFrameIndex);
		}).ToArray<Tuple<int, System.Nullable<int>>>());
	}
	public void ResetOffsets()
	{
		// Unpins every source; with none pinned, AlignOffsets starts each source's first frame at
		// time zero.
		this.ApplyFrameIndices(Enumerable.Range(0, this.SourceCount()).Select((int i) => new Tuple<int, System.Nullable<int>>(i, null)).ToArray<Tuple<int, System.Nullable<int>>>());
	}
	/// <summary>
	/// Validates and stores each tuple in order. If a tuple fails, earlier tuples have already been
	/// stored and Rebuild does not run. A frame index must lie within that source's own FrameCount.
	/// </summary>
	private void ApplyFrameIndices(System.Tuple<int, System.Nullable<int>>[] frameIndices)
	{
		if (frameIndices.Length > this.SourceCount())
		{
			throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382291736));
		}
		for (int i = 0; i < frameIndices.Length; i++)
		{
			int sourceIndex = frameIndices[i].Item1;
			if (sourceIndex < 0 || sourceIndex >= this.SourceCount())
			{
				throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382291757));
			}
			FrameRecorder.SourceEntry entry = this.sources[sourceIndex];
			System.Nullable<int> frameIndex = frameIndices[i].Item2;
			if (frameIndex != null && (frameIndex.GetValueOrDefault() < 0 || frameIndex.GetValueOrDefault() >= entry.GetSource().FrameCount))
			{
				throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382291746));
			}
			entry.SetFrameIndex(frameIndex);
		}
		this.Rebuild();
	}
	/// <summary>
	/// Returns the pinned frame index of the source, not a time offset, or null when it is
	/// unpinned.
	/// </summary>
	public System.Nullable<int> GetOffset(int index)
	{
		if (index < 0)
		{
			throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382291767));
		}
		if (index >= this.SourceCount())
		{
			throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382291767));
		}
		return this.sources[index].GetFrameIndex();
	}
	/// <summary>
	/// Number of output frames, equal to the frameMap row count set in UpdateHeader, or 0 after
	/// ResetState.
	/// </summary>
	public int FrameCount
	{
		get
		{
			return this.frameCount;
		}
		private set
		{
			this.frameCount = value;
		}
	}
	/// <summary>
	/// Taken from the master source, or the UTC time of the last reset when there are no sources.
	/// </summary>
	public System.DateTime GetCaptureTime()
	{
		return this.captureTime;
	}
	private void SetCaptureTime(System.DateTime time)
	{
		this.captureTime = time;
	}
	/// <summary>
	/// Moves the current frame one step forward through Load and reports whether every source
	/// supplied its mapped frame. Load clamps at FrameCount, so repeated calls at the end stay
	/// there.
	/// </summary>
	public bool IsOpen()
	{
		return this.IsFrameAvailable(this.buffer.GetSampleCount() + 1);
	}
	public bool IsRecording()
	{
		// Moves the current frame one step back; Load clamps at -1.
		return this.IsFrameAvailable(this.buffer.GetSampleCount() - 1);
	}
	/// <summary>
	/// Makes frameIndex current even when loading fails; the result is false if any source could
	/// not supply its mapped frame.
	/// </summary>
	public bool IsFrameAvailable(int frameIndex)
	{
		return this.buffer.Load(frameIndex);
	}
	/// <summary>
	/// Order matters: the master is chosen before the frame map, which counts master frames.
	/// UpdateHeader reads the map's row count, and BuildStreams hands FrameCount to its mappers.
	/// The changed event fires on both paths, including when the last source is removed.
	/// </summary>
	private void Rebuild()
	{
		if (!this.sources.Any<FrameRecorder.SourceEntry>())
		{
			this.ResetState();
		}
		else
		{
			// Captured before rebuilding because FrameCount is about to change; -1 or the old
			// FrameCount mean the position was before the start or past the end.
			bool wasInRange = this.buffer.GetSampleCount() >= 0 && this.buffer.GetSampleCount() < this.FrameCount;
			this.SelectMasterSource();
			this.BuildFrameMap();
			this.UpdateHeader();
			this.BuildStreams();
			int position = this.buffer.GetSampleCount();
			// A position inside the old range stays inside the new one: at frame 120 with the
			// count dropping to 100, frame 99 is reloaded. Positions outside the range are left
			// for Load to clamp to -1 or the new FrameCount.
			if (wasInRange)
			{
				if (position >= this.FrameCount)
				{
					position = this.FrameCount - 1;
				}
			}
			this.IsFrameAvailable(position);
		}
		this.changed?.Invoke(this, EventArgs.Empty);
	}
	/// <summary>
	/// Returns to the empty state: no streams, all slots -1, an empty frame map and a buffer at -1.
	/// 30 frames per second serves as the default rate.
	/// </summary>
	private void ResetState()
	{
		this.FrameCount = 0;
		this.SetCaptureTime(DateTime.UtcNow);
		this.metadata.FramesPerSecond = 30.0;
		this.metadata.Segments.Clear();
		this.itemSet.Items.Clear();
		for (int i = 0; i < this.slotIndices.Length; i++)
		{
			this.slotIndices[i] = -1;
		}
		this.gyroSlot = -1;
		this.soundSlot = -1;
		this.masterIndex = -1;
		this.frameMap = new int[0, 0];
		this.buffer.Clear();
	}
	/// <summary>
	/// Prefers sources with sound, and among those candidates the lowest frame rate; ties go to the
	/// earliest in the list. For A at 30 fps without sound, B at 60 with sound and C at 25 with
	/// sound, C becomes master.
	/// </summary>
	private void SelectMasterSource()
	{
		IEnumerable<FrameRecorder.SourceEntry> candidates;
		if (this.sources.Any((FrameRecorder.SourceEntry item) => item.HasSound()))
		{
			candidates = this.sources.Where((FrameRecorder.SourceEntry item) => item.HasSound());
		}
		else
		{
			candidates = this.sources;
		}
		double fps = candidates.Min((FrameRecorder.SourceEntry item) => item.GetSource().GetRecordingInfo().FramesPerSecond);
		FrameRecorder.SourceEntry master = candidates.First((FrameRecorder.SourceEntry item) => item.GetSource().GetRecordingInfo().FramesPerSecond == fps);
		this.masterIndex = this.sources.IndexOf(master);
	}
	/// <summary>
	/// The combined recording takes its frame rate and capture time from the master.
	/// </summary>
	private void UpdateHeader()
	{
		this.FrameCount = this.frameMap.GetLength(0);
		FrameRecorder.SourceEntry entry = this.sources[this.masterIndex];
		this.SetCaptureTime(entry.GetSource().GetCaptureTime());
		this.metadata.FramesPerSecond = entry.GetSource().GetRecordingInfo().FramesPerSecond;
	}
	/// <summary>
	/// Segments and Items are filled in step, so position k in each describes the same stream.
	/// Video streams come first, then gyro, then sound, and each slot field records its stream's
	/// position.
	/// </summary>
	private void BuildStreams()
	{
		List<ConfigBlock> segments = this.metadata.Segments;
		List<BinaryContainer> items = this.itemSet.Items;
		segments.Clear();
		items.Clear();
		this.BuildVideoStreams();
		this.BuildGyroStream();
		this.BuildSoundStream();
	}
	/// <summary>
	/// A video type becomes a combined stream only when every source has it. That stream has one
	/// entry per source in list order, so a source's list position is its entry index within the
	/// stream.
	/// </summary>
	private void BuildVideoStreams()
	{
		int typeIndex = 0;
		while (typeIndex < this.slotIndices.Length)
		{
			// All runs at once, so the lambda sees the current typeIndex.
			if (this.sources.All((FrameRecorder.SourceEntry item) => item.GetSlotIndices()[typeIndex] >= 0))
			{
				SensorType sensorType = FrameRecorder.StreamTypes.ToStreamType(typeIndex);
				ConfigBlock configBlock = new ConfigBlock();
				configBlock.SetKind(sensorType);
				ConfigBlock block = configBlock;
				BinaryContainer container = new BinaryContainer();
				IFrameMapper mapper = new ModelFactory().Create(sensorType);
				this.FillVideoStream(typeIndex, block, container, mapper);
				this.slotIndices[typeIndex] = this.metadata.Segments.Count;
				this.metadata.Segments.Add(block);
				this.itemSet.Items.Add(container);
			}
			else
			{
				this.slotIndices[typeIndex] = -1;
			}
			typeIndex++;
		}
	}
	/// <summary>
	/// For each source, adds that source's own entry and a ByteBlock built from its frame handle.
	/// It then passes the block to the mapper together with FrameCount and a function from output
	/// frames to that source's frames.
	/// </summary>
	private void FillVideoStream(int typeIndex, ConfigBlock block, BinaryContainer container, IFrameMapper mapper)
	{
		List<DeviceInfo4> entries = block.Entries;
		List<ByteBlock> items = container.Items;
		int sourceIndex = 0;
		// The lambda reads sourceIndex when invoked, so it maps through the frame-map column of
		// the source the loop is on at that moment; GetFrameIndex returns -1 before the start and
		// the source's FrameCount past the end.
		Func<int, int> indexMapper = (int frame) => this.GetFrameIndex(frame, sourceIndex);
		while (sourceIndex < this.sources.Count)
		{
			FrameRecorder.SourceEntry entry = this.sources[sourceIndex];
			entries.Add(entry.GetFrames()[typeIndex]);
			ByteBlock item = new ByteBlock(entry.GetFrameHandles()[typeIndex]);
			mapper.Apply(item, indexMapper, this.FrameCount);
			items.Add(item);
			sourceIndex++;
		}
	}
	/// <summary>
	/// Built when at least one source has gyro data; SourceEntry only looks for gyro on channel 0,
	/// so only such sources contribute.
	/// </summary>
	private void BuildGyroStream()
	{
		if (!this.sources.Any((FrameRecorder.SourceEntry item) => item.HasGyro()))
		{
			this.gyroSlot = -1;
			return;
		}
		ConfigBlock configBlock = new ConfigBlock();
		configBlock.SetKind(SensorType.Gyro);
		ConfigBlock block = configBlock;
		BinaryContainer container = new BinaryContainer();
		this.FillGyroStream(block, container);
		this.gyroSlot = this.metadata.Segments.Count;
		this.metadata.Segments.Add(block);
		this.itemSet.Items.Add(container);
	}
	/// <summary>
	/// Concatenates the gyro entries of each gyro source in list order. GetTimestamp and Load walk
	/// the same order to map a combined index back to a source: with 2 entries from A and 3 from B,
	/// index 3 is B's entry 1.
	/// </summary>
	private void FillGyroStream(ConfigBlock block, BinaryContainer container)
	{
		List<DeviceInfo4> entries = block.Entries;
		List<ByteBlock> items = container.Items;
		foreach (FrameRecorder.SourceEntry entry in this.sources)
		{
			if (entry.HasGyro())
			{
				int gyroEntryCount = entry.GetGyroStream().Entries.Count;
				for (int i = 0; i < gyroEntryCount; i++)
				{
					entries.Add(entry.GetGyroStream().Entries[i]);
					items.Add(entry.GetGyroMap().Items[i]);
				}
			}
		}
	}
	/// <summary>
	/// Only the master's sound is carried, and its stream and item objects are added as they are.
	/// SelectMasterSource prefers sound sources, so sound is present whenever any held source has
	/// it.
	/// </summary>
	private void BuildSoundStream()
	{
		FrameRecorder.SourceEntry entry = this.sources[this.masterIndex];
		if (!entry.HasSound())
		{
			this.soundSlot = -1;
			return;
		}
		this.soundSlot = this.metadata.Segments.Count;
		this.metadata.Segments.Add(entry.GetSoundStream());
		this.itemSet.Items.Add(entry.GetSoundMap());
	}
	/// <summary>
	/// Aligns the timelines, counts the master frames that fall within the shared span, then fills
	/// a table with one row per counted frame and one column per source.
	/// </summary>
	private void BuildFrameMap()
	{
		this.InitOffsets();
		TimeSpan endTime = this.AlignOffsets();
		ValueTuple<int, int> valueTuple = this.CountFrames(endTime);
		int frameCount = valueTuple.Item1;
		int firstFrame = valueTuple.Item2;
		this.frameMap = new int[frameCount, this.sources.Count];
		this.FillFrameMap(firstFrame);
	}
	/// <summary>
	/// A pinned source gets the negated time of its pinned frame, which puts that frame at zero.
	/// Unpinned sources get no offset, and AlignOffsets relies on that when it reads their start
	/// time.
	/// </summary>
	private void InitOffsets()
	{
		foreach (FrameRecorder.SourceEntry entry in this.sources)
		{
			TimeSpan offset = entry.HasFrameIndex() ? (-entry.GetFrameTimes()[entry.GetFrameIndex().Value]) : TimeSpan.Zero;
			entry.SetOffset(offset);
		}
	}
	/// <summary>
	/// Shifts pinned sources together so the latest-starting one begins at zero while their pinned
	/// frames stay aligned, and starts each unpinned source at zero. Example: with A pinned 100 ms
	/// in and B pinned 200 ms in, the starts are -100 and -200 and lhs is -100. A gets offset 0 and
	/// B gets -100, so both pinned frames sit at 100 ms. Returns the earliest shifted end time.
	/// </summary>
	private TimeSpan AlignOffsets()
	{
		IEnumerable<FrameRecorder.SourceEntry> enumerable = this.sources.Where((FrameRecorder.SourceEntry item) => item.HasFrameIndex());
		if (!enumerable.Any<FrameRecorder.SourceEntry>())
		{
			enumerable = this.sources;
		}
		// When no source is pinned, lhs is computed over all sources but no entry uses it, since
		// each takes the unpinned branch.
		TimeSpan lhs = enumerable.Max((FrameRecorder.SourceEntry item) => item.GetStartTime());
		foreach (FrameRecorder.SourceEntry entry in this.sources)
		{
			// For an unpinned entry GetStartTime still uses the zero offset from InitOffsets, so
			// its new offset is minus its first raw frame time.
			entry.SetOffset(entry.HasFrameIndex() ? (entry.GetOffset() - lhs) : (-entry.GetStartTime()));
		}
		return this.sources.Min((FrameRecorder.SourceEntry item) => item.GetEndTime());
	}
	/// <summary>
	/// Counts master frames whose shifted time lies from zero up to endTime plus half a master
	/// frame, and returns the count and the first counted frame (-1 when none). At 30 fps with
	/// endTime 1000 ms, frames up to about 1016.7 ms count. Frame times rise after
	/// InterpolateFrameTimes, so counted frames are consecutive and the loop can stop at the first
	/// one past the limit.
	/// </summary>
	private ValueTuple<int, int> CountFrames(TimeSpan endTime)
	{
		FrameRecorder.SourceEntry entry = this.sources[this.masterIndex];
		int masterFrameCount = entry.GetFrameTimes().Length;
		endTime += TimeSpanHelper.FromSecondsPrecise(0.5 / entry.GetSource().GetRecordingInfo().FramesPerSecond);
		int firstFrame = -1;
		int countedFrames = 0;
		int frame = 0;
		while (frame < masterFrameCount && !(entry.GetTime(frame) > endTime))
		{
			if (entry.GetTime(frame) >= TimeSpan.Zero)
			{
				if (countedFrames == 0)
				{
					firstFrame = frame;
				}
				countedFrames++;
			}
			frame++;
		}
		return new ValueTuple<int, int>(countedFrames, firstFrame);
	}
	/// <summary>
	/// Row i uses master frame firstFrame + i. The master column stores that frame, and each other
	/// column stores the frame nearest the master frame's shifted time. With no counted frames the
	/// map has zero rows and firstFrame is not read.
	/// </summary>
	private void FillFrameMap(int firstFrame)
	{
		int length = this.frameMap.GetLength(0);
		int i = 0;
		while (i < length)
		{
			int masterFrame = firstFrame + i;
			TimeSpan masterTime = this.sources[this.masterIndex].GetTime(masterFrame);
			int j = 0;
			while (j < this.sources.Count)
			{
				this.frameMap[i, j] = ((j == this.masterIndex) ? masterFrame : this.FindNearestFrame(j, masterTime));
				j++;
			}
			i++;
		}
	}
	/// <summary>
	/// Guesses the frame from elapsed time times frame rate, clamped to the source's frames, then
	/// steps toward the target while the next frame is no farther away. Example: at 30 fps with
	/// start 0, a 100 ms target gives guess 3. If frame 3 is at 105 ms, frame 2 at 70 ms is
	/// farther, so 3 is returned.
	/// </summary>
	private int FindNearestFrame(int sourceIndex, TimeSpan time)
	{
		FrameRecorder.SourceEntry entry = this.sources[sourceIndex];
		double framesPerSecond = entry.GetSource().GetRecordingInfo().FramesPerSecond;
		int frameCount = entry.GetSource().FrameCount;
		int nearest = Math.Min(frameCount - 1, Math.Max(0, (int)Math.Round((time - entry.GetStartTime()).TotalSeconds * framesPerSecond)));
		double offset = (entry.GetTime(nearest) - time).TotalMilliseconds;
		int step = (offset > 0.0) ? -1 : 1;
		for (;;)
		{
			int next = nearest + step;
			if (next < 0 || next >= frameCount)
			{
				break;
			}
			double nextOffset = (entry.GetTime(next) - time).TotalMilliseconds;
			if (Math.Abs(nextOffset) > Math.Abs(offset))
			{
				break;
			}
			nearest = next;
			offset = nextOffset;
		}
		return nearest;
	}
	/// <summary>
	/// Below zero gives -1, and at or past FrameCount gives the source's own FrameCount, one past
	/// its last frame, so the source receives an out-of-range index rather than a clamped one.
	/// </summary>
	public int GetFrameIndex(int frameIndex, int sourceIndex)
	{
		if (frameIndex < 0)
		{
			return -1;
		}
		if (frameIndex >= this.frameMap.GetLength(0))
		{
			return this.sources[sourceIndex].GetSource().FrameCount;
		}
		return this.frameMap[frameIndex, sourceIndex];
	}
	/// <summary>
	/// Exposes the combined metadata, whose Segments list is rebuilt in place on every Rebuild.
	/// </summary>
	public IRecordingInfo GetRecordingInfo()
	{
		return this.metadata;
	}
	public IFrameListProvider GetFrameReader()
	{
		return this.itemSet;
	}
	public ITimedDataReader GetFrameData()
	{
		return this.buffer;
	}
	/// <summary>
	/// Entries in list order; a position here is both a frame-map column and an entry index within
	/// each combined video stream.
	/// </summary>
	private readonly IList<FrameRecorder.SourceEntry> sources;
	private readonly CaptureMetadata metadata;
	private readonly ItemSet itemSet;
	/// <summary>
	/// Position in metadata.Segments of the combined depth, color and skeleton streams (type index
	/// 0, 1, 2), or -1 when a type is absent; FrameBuffer searches it to recognise video slots.
	/// </summary>
	private readonly int[] slotIndices;
	private readonly FrameRecorder.FrameBuffer buffer;
	/// <summary>
	/// Index into sources of the master; -1 only while there are no sources.
	/// </summary>
	private int masterIndex;
	/// <summary>
	/// Segment positions of the combined gyro and sound streams, -1 when absent.
	/// </summary>
	private int gyroSlot;
	private int soundSlot;
	/// <summary>
	/// [output frame, source] table of source frame indices filled by FillFrameMap.
	/// </summary>
	private int[,] frameMap;
	private EventHandler changed;
	private int frameCount;
	private DateTime captureTime;
	/// <summary>
	/// Fixed mapping between type index and SensorType: 0 depth, 1 color, 2 skeleton. The two
	/// conversions are inverses and throw NotSupportedException for anything else, and the index
	/// order sets the order of video streams in the combined metadata.
	/// </summary>
	private static class StreamTypes
	{
		public static SensorType ToStreamType(int index)
		{
			if (index != 0)
			{
				if (index == 1)
				{
					return SensorType.Color;
				}
				if (index == 2)
				{
					return SensorType.Skeleton;
				}
			}
			else
			{
				return SensorType.Depth;
			}
			throw new NotSupportedException();
		}
		public static int ToIndex(SensorType sensorType)
		{
			if (sensorType == SensorType.Depth)
			{
				return 0;
			}
			if (sensorType == SensorType.Color)
			{
				return 1;
			}
			if (sensorType != SensorType.Skeleton)
			{
				throw new NotSupportedException();
			}
			return 2;
		}
		public static bool IsVideo(SensorType sensorType)
		{
			return sensorType == SensorType.Color || sensorType == SensorType.Depth || sensorType == SensorType.Skeleton;
		}
	}
	/// <summary>
	/// Wraps one added source with one time per source frame (filled and smoothed at construction),
	/// its pin and offset, and the streams it contributes. Stream objects and times are fixed after
	/// construction, while the offset changes on every Rebuild.
	/// </summary>
	private sealed class SourceEntry
	{
		/// <summary>
		/// sourceIndex is the channel passed to AddSource and selects the entry at that position in
		/// each video stream. Gyro and sound are looked up only for channel 0, so entries for other
		/// channels keep slot -1 for both.
		/// </summary>
		public SourceEntry(IFrameSource source, int sourceIndex, System.Nullable<System.TimeSpan>[] frameTimes)
		{
			this.source = source;
			this.sourceIndex = sourceIndex;
			// BuildFrameTimes fills missing times first; InterpolateFrameTimes then spreads
			// repeated or falling times so the array rises.
			this.frameTimes = this.BuildFrameTimes(frameTimes);
			this.InterpolateFrameTimes();
			for (int i = 0; i < 3; i++)
			{
				ValueTuple<int, ConfigBlock, BinaryContainer> valueTuple = this.FindStream(FrameRecorder.StreamTypes.ToStreamType(i));
				this.GetSlotIndices()[i] = valueTuple.Item1;
				this.GetFrames()[i] = ((valueTuple.Item2 != null) ? valueTuple.Item2.Entries[sourceIndex] : null);
				this.GetFrameHandles()[i] = ((valueTuple.Item3 != null) ? valueTuple.Item3.Items[sourceIndex] : null);
			}
			if (sourceIndex == 0)
			{
				ValueTuple<int, ConfigBlock, BinaryContainer> valueTuple = this.FindStream(SensorType.Gyro);
				this.gyroSlot = valueTuple.Item1;
				this.gyroStream = valueTuple.Item2;
				this.gyroMap = valueTuple.Item3;
				valueTuple = this.FindStream(SensorType.Sound);
				this.soundSlot = valueTuple.Item1;
				this.soundStream = valueTuple.Item2;
				this.soundMap = valueTuple.Item3;
			}
			// HasDepth and HasColor read the slot indices found above, so this check must follow
			// the loop.
			if (!this.HasDepth && !this.HasColor)
			{
				throw new NotSupportedException(EncryptedResourceLoader.GetString(382291324));
			}
		}
		public IFrameSource GetSource()
		{
			return this.source;
		}
		public int GetSourceIndex()
		{
			return this.sourceIndex;
		}
		public System.TimeSpan[] GetFrameTimes()
		{
			return this.frameTimes;
		}
		public bool HasDepth
		{
			get
			{
				return this.GetSlotIndices()[0] >= 0;
			}
		}
		public bool HasColor
		{
			get
			{
				return this.GetSlotIndices()[1] >= 0;
			}
		}
		public bool HasGyro()
		{
			return this.GetGyroSlot() >= 0;
		}
		public bool HasSound()
		{
			return this.GetSoundSlot() >= 0;
		}
		public int[] GetSlotIndices()
		{
			return this.slotIndices;
		}
		public DeviceInfo4[] GetFrames()
		{
			return this.frames;
		}
		public ByteBlock[] GetFrameHandles()
		{
			return this.frameHandles;
		}
		public int GetGyroSlot()
		{
			return this.gyroSlot;
		}
		public ConfigBlock GetGyroStream()
		{
			return this.gyroStream;
		}
		public BinaryContainer GetGyroMap()
		{
			return this.gyroMap;
		}
		public int GetSoundSlot()
		{
			return this.soundSlot;
		}
		public ConfigBlock GetSoundStream()
		{
			return this.soundStream;
		}
		public BinaryContainer GetSoundMap()
		{
			return this.soundMap;
		}
		public bool HasFrameIndex()
		{
			return this.GetFrameIndex() != null;
		}
		public System.Nullable<int> GetFrameIndex()
		{
			return this.frameIndex;
		}
		public void SetFrameIndex(System.Nullable<int> index)
		{
			this.frameIndex = index;
		}
		public System.TimeSpan GetOffset()
		{
			return this.offset;
		}
		public void SetOffset(System.TimeSpan value)
		{
			this.offset = value;
		}
		/// <summary>
		/// Start and end are the shifted times of the first and last frame; both index the array
		/// directly and need at least one frame.
		/// </summary>
		public System.TimeSpan GetStartTime()
		{
			return this.GetTime(0);
		}
		public System.TimeSpan GetEndTime()
		{
			return this.GetTime(this.GetFrameTimes().Length - 1);
		}
		public System.Nullable<System.TimeSpan> AddOffset(System.Nullable<System.TimeSpan> time)
		{
			if (time == null)
			{
				return null;
			}
			return new System.Nullable<System.TimeSpan>(time.Value + this.GetOffset());
		}
		public System.TimeSpan AddOffset(System.TimeSpan time)
		{
			return time + this.GetOffset();
		}
		/// <summary>
		/// Asks the source's reader for the raw timestamp and moves it onto the shared timeline; a
		/// null timestamp stays null.
		/// </summary>
		public System.Nullable<System.TimeSpan> GetFrameTimeFor(int slot, int index)
		{
			return this.AddOffset(this.GetSource().GetFrameData().GetTimestamp(slot, index));
		}
		public System.TimeSpan GetTime(int frame)
		{
			return this.AddOffset(this.GetFrameTimes()[frame]);
		}
		/// <summary>
		/// True when both entries agree on HasDepth; AddSource depends on this.
		/// </summary>
		public bool HasSameDepth(FrameRecorder.SourceEntry other)
		{
			return other.HasDepth == this.HasDepth;
		}
		/// <summary>
		/// Finds the first frame entry of the given type and returns its position, a new
		/// ConfigBlock and a new BinaryContainer, pairing entries and frame lists by position.
		/// Returns (-1, null, null) when the source has no such entry.
		/// </summary>
		private ValueTuple<int, ConfigBlock, BinaryContainer> FindStream(SensorType sensorType)
		{
			List<IFrameSourceInfo> entries = Enumerable.ToList<IFrameSourceInfo>(this.GetSource().GetRecordingInfo().GetFrameEntries());
			List<IChildrenProvider> frameLists = Enumerable.ToList<IChildrenProvider>(this.GetSource().GetFrameReader().GetFrameList());
			for (int i = 0; i < entries.Count; i++)
			{
				IFrameSourceInfo info = entries[i];
				if (info.GetFrameInfo() == sensorType)
				{
					return new ValueTuple<int, ConfigBlock, BinaryContainer>(i, new ConfigBlock(info), new BinaryContainer(frameLists[i]));
				}
			}
			return new ValueTuple<int, ConfigBlock, BinaryContainer>(-1, null, null);
		}
		/// <summary>
		/// Copies known times and gives each unknown frame the last known time plus its distance
		/// from it in frames. lastKnownTime starts one frame before zero, so a leading unknown
		/// frame lands at zero. At 30 fps with no times, frame j gets j/30 s; [null, 0.5 s, null]
		/// becomes 0, 0.5 s, 0.5 s + 1/30 s.
		/// </summary>
		private TimeSpan[] BuildFrameTimes(System.Nullable<System.TimeSpan>[] times)
		{
			TimeSpan[] frameTimes = new TimeSpan[this.GetSource().FrameCount];
			double framesPerSecond = this.GetSource().GetRecordingInfo().FramesPerSecond;
			TimeSpan lastKnownTime = TimeSpanHelper.FromSecondsPrecise(-1.0 / framesPerSecond);
			int j = 0;
			int framesSinceKnown = 0;
			while (j < frameTimes.Length)
			{
				// A null frameTimes argument treats every frame as unknown.
				System.Nullable<System.TimeSpan> nullable = (times != null) ? times[j] : null;
				System.Nullable<System.TimeSpan> nullable2 = nullable;
				if (nullable2 != null)
				{
					TimeSpan value = nullable2.Value;
					frameTimes[j] = (lastKnownTime = value);
					framesSinceKnown = 0;
				}
				else
				{
					framesSinceKnown++;
					frameTimes[j] = lastKnownTime + TimeSpanHelper.FromSecondsPrecise(framesSinceKnown / framesPerSecond);
				}
				j++;
			}
			return frameTimes;
		}
		/// <summary>
		/// Replaces, in place, frames that do not rise past the last rising time. A run between two
		/// rises is spread evenly, so [0, 0, 0, 90 ms] becomes [0, 30, 60, 90 ms]. Frames after the
		/// last rise advance one frame period each, so at 25 fps [0, 40, 40, 40 ms] becomes [0, 40,
		/// 80, 120 ms].
		/// </summary>
		private void InterpolateFrameTimes()
		{
			TimeSpan[] frameTimes = this.GetFrameTimes();
			if (frameTimes.Length == 0)
			{
				return;
			}
			TimeSpan lastRiseTime = frameTimes[0];
			int lastRise = 0;
			for (int i = 1; i < frameTimes.Length; i++)
			{
				TimeSpan time = frameTimes[i];
				if (time > lastRiseTime)
				{
					if (i - lastRise > 1)
					{
						double stepMilliseconds = (time - lastRiseTime).TotalMilliseconds / (i - lastRise);
						for (int j = lastRise + 1; j < i; j++)
						{
							frameTimes[j] = lastRiseTime.Add(TimeSpanHelper.FromMillisecondsPrecise(stepMilliseconds * (j - lastRise)));
						}
					}
					lastRiseTime = time;
					lastRise = i;
				}
			}
			if (lastRise < frameTimes.Length - 1)
			{
				double framesPerSecond = this.GetSource().GetRecordingInfo().FramesPerSecond;
				double frameMilliseconds = 1000.0 / framesPerSecond;
				for (int k = lastRise + 1; k < frameTimes.Length; k++)
				{
					frameTimes[k] = lastRiseTime.Add(TimeSpanHelper.FromMillisecondsPrecise(frameMilliseconds * (k - lastRise)));
				}
			}
		}
		private readonly IFrameSource source;
		private readonly int sourceIndex;
		private readonly System.TimeSpan[] frameTimes;
		private readonly int[] slotIndices = new int[3];
		private readonly DeviceInfo4[] frames = new DeviceInfo4[3];
		private readonly ByteBlock[] frameHandles = new ByteBlock[3];
		private readonly int gyroSlot = -1;
		private readonly ConfigBlock gyroStream;
		private readonly BinaryContainer gyroMap;
		private readonly int soundSlot = -1;
		private readonly ConfigBlock soundStream;
		private readonly BinaryContainer soundMap;
		/// <summary>
		/// Pinned frame set through ApplyFrameIndices; InitOffsets and AlignOffsets recompute
		/// offset from it.
		/// </summary>
		private System.Nullable<int> frameIndex;
		private System.TimeSpan offset;
	}
	/// <summary>
	/// Load copies the current frame's bytes from every source into one array and records, for each
	/// combined slot and entry, where those bytes lie. It reads the owner's private fields
	/// directly, so its results match the state left by the last Rebuild.
	/// </summary>
	private sealed class FrameBuffer : ITimedDataReader
	{
		public FrameBuffer(FrameRecorder owner)
		{
			this.owner = owner;
		}
		/// <summary>
		/// False with no sources; otherwise every source's reader must report ready.
		/// </summary>
		public bool IsReady()
		{
			return this.owner.sources.Any<FrameRecorder.SourceEntry>() && this.owner.sources.All((FrameRecorder.SourceEntry item) => item.GetSource().GetFrameData().IsReady());
		}
		/// <summary>
		/// Returns the current output frame index, -1 before the start or FrameCount past the end,
		/// not a count.
		/// </summary>
		public int GetSampleCount()
		{
			return this.currentIndex;
		}
		private void SetCurrentIndex(int index)
		{
			this.currentIndex = index;
		}
		public byte[] GetRawData()
		{
			return this.data;
		}
		/// <summary>
		/// Returns the first non-null error in source order.
		/// </summary>
		public IOException GetError()
		{
			return this.owner.sources.Select((FrameRecorder.SourceEntry item) => item.GetSource().GetFrameData().GetError()).FirstOrDefault((IOException error) => error != null);
		}
		/// <summary>
		/// Offset and length refer to the array from GetRawData as of the last Load; after a failed
		/// Load every range is zero.
		/// </summary>
		public void GetRange(int slot, int index, out int length, out int offset)
		{
			if (slot < 0 || slot >= this.ranges.Length)
			{
				throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382291118));
			}
			FrameRecorder.FrameBuffer.BufferSegment[] segments = this.ranges[slot];
			if (index < 0 || index >= segments.Length)
			{
				throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382291107));
			}
			FrameRecorder.FrameBuffer.BufferSegment segment = segments[index];
			offset = segment.Offset;
			length = segment.Length;
		}
		/// <summary>
		/// Resolves a combined slot and entry to a timestamp on the shared timeline. For a video
		/// slot the entry index is the source's position, and the lookup uses that source's own
		/// slot and channel. Gyro indices walk the concatenated gyro entries, sound goes to the
		/// master, and other slots give null.
		/// </summary>
		public System.Nullable<System.TimeSpan> GetTimestamp(int slot, int index)
		{
			if (slot < 0 || slot >= this.ranges.Length)
			{
				throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382291128));
			}
			if (index < 0 || index >= this.ranges[slot].Length)
			{
				throw new ArgumentOutOfRangeException(EncryptedResourceLoader.GetString(382291149));
			}
			// Finds the type index whose combined slot equals slot, or -1 when slot is not a video
			// stream.
			int typeIndex = Array.IndexOf(this.owner.slotIndices, slot);
			if (typeIndex >= 0)
			{
				FrameRecorder.SourceEntry entry = this.owner.sources[index];
				return entry.GetFrameTimeFor(entry.GetSlotIndices()[typeIndex], entry.GetSourceIndex());
			}
			System.Nullable<System.TimeSpan> result;
			if (slot == this.owner.gyroSlot)
			{
				int firstIndex = 0;
				foreach (FrameRecorder.SourceEntry gyroEntry in this.owner.sources.Where((FrameRecorder.SourceEntry item) => item.HasGyro()))
				{
					int count = gyroEntry.GetGyroStream().Entries.Count;
					if (index >= firstIndex && index < firstIndex + count)
					{
						return gyroEntry.GetFrameTimeFor(gyroEntry.GetGyroSlot(), index - firstIndex);
					}
					firstIndex += count;
				}
				result = null;
			}
			else if (slot == this.owner.soundSlot)
			{
				FrameRecorder.SourceEntry master = this.owner.sources[this.owner.masterIndex];
				result = master.GetFrameTimeFor(master.GetSoundSlot(), index);
			}
			else
			{
				result = null;
			}
			return result;
		}
		/// <summary>
		/// Sets the current index first, clamped to -1..FrameCount, so it changes even when loading
		/// fails. Each source is asked for its mapped frame with no stop at the first failure. On
		/// success the bytes are packed in segment order (video per source, then gyro, then sound),
		/// matching BuildStreams.
		/// </summary>
		public bool Load(int frameIndex)
		{
			if (frameIndex < 0)
			{
				this.SetCurrentIndex(-1);
			}
			else if (frameIndex >= this.owner.FrameCount)
			{
				this.SetCurrentIndex(this.owner.FrameCount);
			}
			else
			{
				this.SetCurrentIndex(frameIndex);
			}
			List<ConfigBlock> segments = this.owner.metadata.Segments;
			int count = segments.Count;
			// Range arrays are reallocated only when the segment count or a segment's entry count
			// changed; a new outer array has null slots, which the inner check then fills.
			if (this.ranges.Length != count)
			{
				this.ranges = new FrameRecorder.FrameBuffer.BufferSegment[count][];
			}
			for (int i = 0; i < count; i++)
			{
				int entryCount = segments[i].Entries.Count;
				FrameRecorder.FrameBuffer.BufferSegment[] slotRanges = this.ranges[i];
				if (slotRanges == null || slotRanges.Length != entryCount)
				{
					this.ranges[i] = new FrameRecorder.FrameBuffer.BufferSegment[entryCount];
				}
			}
			bool loaded = true;
			for (int j = 0; j < this.owner.sources.Count; j++)
			{
				FrameRecorder.SourceEntry entry = this.owner.sources[j];
				int sourceFrame = this.owner.GetFrameIndex(this.GetSampleCount(), j);
				if (!entry.GetSource().IsFrameAvailable(sourceFrame))
				{
					loaded = false;
				}
			}
			// Zeroing every range makes GetRange report empty data for a frame that did not load,
			// instead of stale positions.
			if (!loaded)
			{
				for (int k = 0; k < count; k++)
				{
					int entryCount = segments[k].Entries.Count;
					FrameRecorder.FrameBuffer.BufferSegment[] slotRanges = this.ranges[k];
					for (int l = 0; l < entryCount; l++)
					{
						slotRanges[l] = default(FrameRecorder.FrameBuffer.BufferSegment);
					}
				}
				return false;
			}
			// Write offset in data; each copy appends after the previous one.
			int position = 0;
			for (int m = 0; m < count; m++)
			{
				FrameRecorder.FrameBuffer.BufferSegment[] slotRanges = this.ranges[m];
				SensorType sensorType = segments[m].GetFrameInfo();
				if (FrameRecorder.StreamTypes.IsVideo(sensorType))
				{
					int typeIndex = FrameRecorder.StreamTypes.ToIndex(sensorType);
					for (int i2 = 0; i2 < this.owner.sources.Count; i2++)
					{
						FrameRecorder.SourceEntry entry = this.owner.sources[i2];
						ITimedDataReader reader = entry.GetSource().GetFrameData();
						int length;
						int offset;
						reader.GetRange(entry.GetSlotIndices()[typeIndex], entry.GetSourceIndex(), out length, out offset);
						// EnsureCapacity keeps the bytes already written, so ranges recorded
						// earlier in this Load stay valid after growth.
						this.EnsureCapacity(position + length);
						// Copies from the source reader's raw array, using the range that reader
						// reported for this source's own slot and channel.
						Buffer.BlockCopy(reader.GetRawData(), offset, this.data, position, length);
						slotRanges[i2] = new FrameRecorder.FrameBuffer.BufferSegment(position, length);
						position += length;
					}
				}
				else if (sensorType == SensorType.Gyro)
				{
					int gyroIndex = 0;
					foreach (FrameRecorder.SourceEntry entry in this.owner.sources.Where((FrameRecorder.SourceEntry item) => item.HasGyro()))
					{
						ITimedDataReader reader = entry.GetSource().GetFrameData();
						int entryCount = entry.GetGyroStream().Entries.Count;
						for (int j2 = 0; j2 < entryCount; j2++)
						{
							int offset;
							int length;
							reader.GetRange(entry.GetGyroSlot(), j2, out length, out offset);
							this.EnsureCapacity(position + length);
							Buffer.BlockCopy(reader.GetRawData(), offset, this.data, position, length);
							slotRanges[gyroIndex++] = new FrameRecorder.FrameBuffer.BufferSegment(position, length);
							position += length;
						}
					}
				}
				else
				{
					if (sensorType != SensorType.Sound)
					{
						throw new NotSupportedException();
					}
					FrameRecorder.SourceEntry master = this.owner.sources[this.owner.masterIndex];
					ITimedDataReader reader = master.GetSource().GetFrameData();
					int entryCount = master.GetSoundStream().Entries.Count;
					for (int k2 = 0; k2 < entryCount; k2++)
					{
						int offset;
						int length;
						reader.GetRange(master.GetSoundSlot(), k2, out length, out offset);
						this.EnsureCapacity(position + length);
						Buffer.BlockCopy(reader.GetRawData(), offset, this.data, position, length);
						slotRanges[k2] = new FrameRecorder.FrameBuffer.BufferSegment(position, length);
						position += length;
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Drops all ranges and moves to -1, but keeps the data array and its capacity.
		/// </summary>
		public void Clear()
		{
			this.ranges = new FrameRecorder.FrameBuffer.BufferSegment[0][];
			this.SetCurrentIndex(-1);
		}
		/// <summary>
		/// Grows to twice the requested size and copies the old contents: needing 1.5 MiB with the
		/// initial 1 MiB array yields 3 MiB. The array never shrinks.
		/// </summary>
		private void EnsureCapacity(int size)
		{
			if (size <= this.data.Length)
			{
				return;
			}
			byte[] dst = new byte[size * 2];
			Buffer.BlockCopy(this.data, 0, dst, 0, this.data.Length);
			this.data = dst;
		}
		private readonly FrameRecorder owner;
		/// <summary>
		/// Starts at 1 MiB (1048576 bytes).
		/// </summary>
		private byte[] data = new byte[1048576];
		/// <summary>
		/// Indexed [segment][entry], parallel to metadata.Segments and each segment's Entries.
		/// </summary>
		private FrameRecorder.FrameBuffer.BufferSegment[][] ranges = new FrameRecorder.FrameBuffer.BufferSegment[0][];
		private int currentIndex = -1;
		/// <summary>
		/// Offset and length of one entry's bytes within data.
		/// </summary>
		internal struct BufferSegment
		{
			public BufferSegment(int offset, int length)
			{
				this.Offset = offset;
				this.Length = length;
			}
			public readonly int Offset;
			public readonly int Length;
		}
	}
}
