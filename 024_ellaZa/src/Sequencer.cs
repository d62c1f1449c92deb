/*
 * Merges several recorded frame sessions into one session whose frames are the rows of a shared
 * timeline. Each added track turns its frames into timestamps. Each Refresh picks a reference
 * track, shifts every track onto a common zero, and keeps the reference frames that fall inside
 * the overlap. It then maps each row to the nearest frame of every other track by time. The
 * combined video frame lists one entry per lane that every track has, then the selected tracks'
 * primary items, then the reference's header items. On each capture, the state buffer copies the
 * matching bytes from every track's reader into one shared array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>Combines several recordings into one synchronized sequence.</summary>
internal sealed class Sequencer : IFrameSession, IDisposable
{
	// Recordings
	private readonly IList<Track> m_tracks = new List<Track>();

	// Combined frame
	private readonly Record            m_videoFrame;
	/// <summary>
	/// Kept parallel to m_videoFrame.Entries: the record at each position belongs to the entry at
	/// the same position.
	/// </summary>
	private readonly SerializedEntries m_skeletonBatch = new SerializedEntries();
	/// <summary>
	/// Entry position in m_videoFrame.Entries for the Color, Depth and Auxiliary lanes, or -1 when
	/// some track lacks that lane; StateBuffer.GetTime searches it to recognise lane entries.
	/// </summary>
	private readonly int[]             m_laneIndices   = new int[3];
	private readonly StateBuffer       m_stateBuffer;
	/// <summary>
	/// Position in m_tracks of the track whose frames define the timeline rows; -1 while there are
	/// no tracks.
	/// </summary>
	private          int               m_referenceIndex    = -1;
	private          int               m_primaryEntryIndex = -1;
	private          int               m_headerEntryIndex  = -1;
	/// <summary>
	/// One row per combined frame and one column per track in m_tracks order; each cell holds that
	/// track's frame number for the row.
	/// </summary>
	private          int[,]            m_timeline = new int[0, 0];
	private          EventHandler      m_changed;
	private          int               m_frameCount;
	private          DateTime          m_timestamp;

	/// <summary>Initializes a new instance of the <see cref="Sequencer"/> class.</summary>
	public Sequencer()
	{
		Record frame = new Record();
		frame.SetKind(ChannelInfo.Combined);
		m_videoFrame = frame;
		// The buffer must exist before Refresh, because Refresh with no tracks ends in Reset,
		// which clears it.
		m_stateBuffer = new StateBuffer(this);
		Refresh();
	}

	/// <summary>
	/// Releases the resources used by the current instance of the <see cref="Sequencer"/> class.
	/// </summary>
	public void Dispose()
	{
		// Sessions passed to AddTrack are disposed here, just as RemoveTrack disposes the one it
		// removes.
		foreach (Track track in m_tracks)
		{ track.Model().Dispose(); }
		m_tracks.Clear();
	}

	/// <summary>変更通知のイベントハンドラを登録する。</summary>
	public void AddChangedHandler(EventHandler handler)
	{
		// Lock-free add: the combined delegate is stored only if m_changed still holds the value
		// it was built from; otherwise another thread changed it, and the loop retries with the
		// new value.
		EventHandler before, after;
		do
		{
			before = m_changed;
			after  = (EventHandler)Delegate.Combine(before, handler);
		} while (Interlocked.CompareExchange(ref m_changed, after, before) != before);
	}

	/// <summary>変更通知のイベントハンドラを削除する。</summary>
	public void RemoveChangedHandler(EventHandler handler)
	{
		// Uses the same compare-and-swap retry as AddChangedHandler, so concurrent additions and
		// removals are not lost.
		EventHandler before, after;
		do
		{
			before = m_changed;
			after  = (EventHandler)Delegate.Remove(before, handler);
		} while (Interlocked.CompareExchange(ref m_changed, after, before) != before);
	}

	/// <summary>記録を追加し、そのインデックスを返す。種類が他の記録と合わない場合は-1を返す。</summary>
	public int AddTrack(IFrameSession session, int slot, TimeSpan?[] offsets)
	{
		if (session == null) { throw new ArgumentNullException(StringLookup.Get(-1322484971)); }

		if (m_tracks.Any(x => x.Model() == session)) { throw new ArgumentException(StringLookup.Get(-1322484888), StringLookup.Get(-1322485593)); }
		// The slot selects which child of each lane this track uses, so it must be below the child
		// count reported for the session's video frame.
		if (slot < 0 || slot >= ChunkExtensions.CountPreferredChildren(session.GetVideoFrame())) { throw new ArgumentOutOfRangeException(StringLookup.Get(-1322485574)); }
		// When given, offsets supply one optional timestamp per frame; Track fills in the missing
		// ones.
		if (offsets != null && offsets.Length != session.GetFrameCount()) { throw new ArgumentException(String.Format(StringLookup.Get(-1322485583), offsets.Length, session.GetFrameCount()), StringLookup.Get(-1322485549)); }

		// Taken before adding, so it is the new track's position.
		int index = m_tracks.Count;
		// Construction throws NotSupportedException when the session has neither a Color nor a
		// Depth segment.
		Track track = new Track(session, slot, offsets);
		// All tracks must agree on whether they have a Color lane; on a mismatch the method
		// returns -1 without adding or refreshing.
		if (m_tracks.Any(x => !x.SameKindAs(track))) { return -1; }
		m_tracks.Add(track);
		Refresh();
		return index;
	}

	/// <summary>インデックスを指定するかたちで記録を削除する。</summary>
	public void RemoveTrack(int index)
	{
		if (index < 0 || index >= GetTrackCount()) { throw new ArgumentOutOfRangeException(StringLookup.Get(-1322485722)); }
		m_tracks[index].Model().Dispose();
		m_tracks.RemoveAt(index);
		Refresh();
	}

	/// <summary>記録の並び替え。</summary>
	public void ReorderTracks(int[] order)
	{
		if (order == null) { throw new ArgumentNullException(StringLookup.Get(-1322485699)); }
		if (order.Length != GetTrackCount()) { throw new ArgumentOutOfRangeException(StringLookup.Get(-1322485712)); }
		// order must be a permutation of 0..n-1: n distinct values with minimum 0 and maximum n-1.
		if (order.Distinct().Count() != GetTrackCount() || order.Min() != 0 || order.Max() != GetTrackCount() - 1) { throw new ArgumentException(String.Format(StringLookup.Get(-1322485734), StringLookup.Get(-1322485691), GetTrackCount() - 1), StringLookup.Get(-1322485676)); }
		// New position i takes the track that was at order[i], read from a copy so overwrites
		// cannot disturb later reads; for example, order {2,0,1} moves the old third track to the
		// front.
		List<Track> sources = new List<Track>(m_tracks);
		for (int i = 0; i < order.Length; ++i)
		{ m_tracks[i] = sources[order[i]]; }
		Refresh();
	}

	/// <summary>記録の数を返す。</summary>
	public int GetTrackCount() { return m_tracks.Count; }

	/// <summary>指定した記録の同期フレームを設定する。</summary>
	public void SetTrackValue(int index, int? value) { ApplyTrackValues(new[] { new Tuple<int, int?>(index, value) }); }

	/// <summary>各記録の同期フレームを設定する。</summary>
	public void SetTrackValues(int?[] values)
	{
		// Pairs each value with its track position, so a shorter array only affects the first
		// tracks, and a longer one is rejected in ApplyTrackValues.
		Tuple<int, int?>[] indices = values.Select((x, i) => new Tuple<int, int?>(i, x)).ToArray();
		ApplyTrackValues(indices);
	}

	/// <summary>全ての記録の同期フレームを解除する。</summary>
	public void ResetTrackValues()
	{
		Tuple<int, int?>[] ignoreIndices = Enumerable.Range(0, GetTrackCount()).Select(i => new Tuple<int, int?>(i, null)).ToArray();
		ApplyTrackValues(ignoreIndices);
	}

	private void ApplyTrackValues(Tuple<int, int?>[] values)
	{
		if (values.Length > GetTrackCount()) { throw new ArgumentOutOfRangeException(StringLookup.Get(-1322485333)); }
		for (int i = 0; i < values.Length; ++i)
		{
			int index = values[i].Item1;
			// Entries are stored one at a time as they pass the checks, so when a later entry
			// throws, the earlier overrides are already set and Refresh is not reached.
			if (index < 0 || index >= GetTrackCount()) { throw new ArgumentOutOfRangeException(StringLookup.Get(-1322485314)); }
			Track track = m_tracks[index];
			int? frame = values[i].Item2;
			// A sync frame must be a valid frame number of that track; null clears it.
			if (frame.HasValue && (frame < 0 || frame >= track.Model().GetFrameCount())) { throw new ArgumentOutOfRangeException(StringLookup.Get(-1322485323)); }
			track.SetOverride(frame);
		}
		Refresh();
	}

	/// <summary>指定した記録の同期フレームを返す、なければnull。</summary>
	public int? GetValue(int index)
	{
		if (index < 0 || index >= GetTrackCount()) { throw new ArgumentOutOfRangeException(StringLookup.Get(-1322485368)); }
		return m_tracks[index].Override();
	}

	public IVideoFrame GetVideoFrame() { return m_videoFrame; }

	public ISkeletonBatch GetSkeletonFrames() { return m_skeletonBatch; }

	public int GetFrameCount() { return m_frameCount; }

	private void SetFrameCount(int count) { m_frameCount = count; }

	public DateTime GetTimestamp() { return m_timestamp; }

	private void SetTimestamp(DateTime time) { m_timestamp = time; }

	/// <summary>
	/// The reader is the state buffer holding the bytes of the current combined frame.
	/// </summary>
	public IFrameReader GetReader() { return m_stateBuffer; }

	/// <summary>次のフレームに進める。</summary>
	public bool MoveNext() { return IsFrameReady(m_stateBuffer.GetLength() + 1); }

	/// <summary>前のフレームに戻す。</summary>
	public bool MovePrevious() { return IsFrameReady(m_stateBuffer.GetLength() - 1); }

	/// <summary>指定したフレームのデータを読み込む。</summary>
	public bool IsFrameReady(int index) { return m_stateBuffer.Capture(index); }

	// 現在フレームを再計算する。
	private void Refresh()
	{
		if (!m_tracks.Any())
		{ Reset(); }
		else
		{
			// Checked against the old frame count before rebuilding. A position on a real frame
			// stays on a real frame, while -1 or the one-past-end position is left as it is.
			bool wasInRange = m_stateBuffer.GetLength() >= 0 && m_stateBuffer.GetLength() < GetFrameCount();
			// Order matters: the timeline needs the reference index, the header takes the frame
			// count from the timeline rows, and the entries pass that count to their drawers.
			SelectReferenceTrack();
			BuildTimeline();
			UpdateHeader();
			RebuildEntries();
			int index = m_stateBuffer.GetLength();
			// Example: position 120 with a new count of 100 becomes 99.
			if (wasInRange) { if (index >= GetFrameCount()) { index = GetFrameCount() - 1; } }
			// Re-captures because the entries, the spans and the row-to-frame mapping may all have
			// changed.
			IsFrameReady(index);
		}
		// Raised on the empty-reset path as well.
		m_changed?.Invoke(this, EventArgs.Empty);
	}

	private void Reset()
	{
		SetFrameCount(0);
		SetTimestamp(DateTime.UtcNow);
		// The weight setter, which UpdateHeader later feeds with the reference frame rate, gets a
		// fixed 30 here.
		m_videoFrame.SetWeight(30d);
		m_videoFrame.Entries.Clear();
		m_skeletonBatch.items.Clear();
		for (int i = 0; i < m_laneIndices.Length; ++i)
		{ m_laneIndices[i] = -1; }
		m_primaryEntryIndex = -1;
		m_headerEntryIndex  = -1;
		m_referenceIndex    = -1;
		m_timeline = new int[0, 0];
		m_stateBuffer.Clear();
	}

	// 基準となる記録の選別。
	private void SelectReferenceTrack()
	{
		// Tracks with a header segment take precedence, so the reference has a header whenever any
		// track does.
		IEnumerable<Track> candidates = m_tracks.Any(x => x.IsHeaderActive()) ? m_tracks.Where(x => x.IsHeaderActive()) : m_tracks;
		double rate = candidates.Min(x => x.Model().GetVideoFrame().GetFrameRate());
		// Lowest frame rate wins; a tie goes to the first such track in m_tracks order.
		Track reference = candidates.First(x => x.Model().GetVideoFrame().GetFrameRate() == rate);
		m_referenceIndex = m_tracks.IndexOf(reference);
	}

	private void UpdateHeader()
	{
		SetFrameCount(m_timeline.GetLength(0));
		Track reference = m_tracks[m_referenceIndex];
		SetTimestamp(reference.Model().GetTimestamp());
		m_videoFrame.SetWeight(reference.Model().GetVideoFrame().GetFrameRate());
	}

	private void RebuildEntries()
	{
		List<ChunkNode> entries = m_videoFrame.Entries;
		List<BinaryRecordSet> records = m_skeletonBatch.items;
		// Both parallel lists are emptied together, so the entry and record positions stay
		// matched.
		entries.Clear();
		records.Clear();
		BuildLaneEntries();
		BuildPrimaryEntry();
		BuildHeaderEntry();
	}

	private void BuildLaneEntries()
	{
		List<ChunkNode> entries = m_videoFrame.Entries;
		List<BinaryRecordSet> records = m_skeletonBatch.items;
		ImageDrawerFactory factory = new ImageDrawerFactory();
		for (int lane = 0; lane < m_laneIndices.Length; ++lane)
		{
			// A lane becomes an entry only if every track has that segment.
			if (m_tracks.All(x => x.Indices()[lane] >= 0))
			{
				TrackKind kind = KindHelper.KindFromIndex(lane);
				ChunkNode entry = new ChunkNode();
				entry.SetId(kind);
				BinaryRecordSet record = new BinaryRecordSet();
				IImageDrawer drawer = factory.CreateDrawer(kind);
				FillLaneEntry(lane, entry, record, drawer);
				// Read before Add, so it equals the entry's position.
				m_laneIndices[lane] = entries.Count;
				entries.Add(entry);
				records.Add(record);
			}
			else { m_laneIndices[lane] = -1; }
		}
	}

	/// <summary>
	/// Each track adds one child and one data column at its own position in m_tracks, which Capture
	/// and GetTime rely on when they treat an item number as a track index.
	/// </summary>
	private void FillLaneEntry(int lane, ChunkNode entry, BinaryRecordSet record, IImageDrawer drawer)
	{
		List<MetadataRecord> children = entry.children;
		List<SerializedData> data = record.Records;
		for (int column = 0; column < m_tracks.Count; ++column)
		{
			Track track = m_tracks[column];
			children.Add(track.Lanes()[lane]);
			SerializedData item = new SerializedData((IByteSource)track.Columns()[lane]);
			// The drawer receives GetTimelineIndex as a row-to-frame mapping, together with the
			// combined frame count.
			drawer.DrawMapped(item, index => GetTimelineIndex(index, column), GetFrameCount());
			data.Add(item);
		}
	}

	private void BuildPrimaryEntry()
	{
		// With no selected track there is no primary entry and the index stays -1.
		if (!m_tracks.Any(x => x.IsSelected())) { m_primaryEntryIndex = -1; return; }
		ChunkNode entry = new ChunkNode();
		entry.SetId(TrackKind.Primary);
		BinaryRecordSet record = new BinaryRecordSet();
		FillPrimaryEntry(entry, record);
		m_primaryEntryIndex = m_videoFrame.Entries.Count;
		m_videoFrame.Entries.Add(entry);
		m_skeletonBatch.items.Add(record);
	}

	private void FillPrimaryEntry(ChunkNode entry, BinaryRecordSet record)
	{
		List<MetadataRecord> children = entry.children;
		List<SerializedData> data = record.Records;
		foreach (Track track in m_tracks)
		{
			// Only tracks built with slot 0 and having a primary segment count as selected.
			if (!track.IsSelected()) { continue; }
			// Items from the selected tracks are concatenated in track order.
			int count = track.PrimaryLane().children.Count;
			for (int i = 0; i < count; ++i)
			{
				children.Add(track.PrimaryLane().children[i]);
				data.Add(track.PrimaryColumns().Records[i]);
			}
		}
	}

	private void BuildHeaderEntry()
	{
		Track reference = m_tracks[m_referenceIndex];
		if (!reference.IsHeaderActive()) { m_headerEntryIndex = -1; return; }
		m_headerEntryIndex = m_videoFrame.Entries.Count;
		// The reference's header lane and columns are added as they are, not copied.
		m_videoFrame.Entries.Add(reference.HeaderLane());
		m_skeletonBatch.items.Add(reference.HeaderColumns());
	}

	// タイムラインを再生成する。
	private void BuildTimeline()
	{
		// Must run first, because AlignShifts reads the starts that these shifts produce.
		ApplyOverrideShifts();
		TimeSpan end = AlignShifts();
		(int count, int first) = CountTimelineFrames(end);
		// The timeline is reallocated on every rebuild, even when its size has not changed.
		m_timeline = new int[count, m_tracks.Count];
		FillTimeline(first);
	}

	private void ApplyOverrideShifts()
	{
		// A synced track is shifted so that its sync frame's time becomes zero; other tracks get
		// no shift yet.
		foreach (Track track in m_tracks)
		{ track.SetShift(track.HasOverride() ? -track.Offsets()[track.Override().Value] : TimeSpan.Zero); }
	}

	private TimeSpan AlignShifts()
	{
		IEnumerable<Track> anchored = m_tracks.Where(x => x.HasOverride());
		if (!anchored.Any()) { anchored = m_tracks; }
		// Example: A, synced at its 2 s frame, starts at -2 s; B, synced at 5 s with its first
		// frame at 1 s, starts at -4 s. latestStart is -2 s, so A starts at 0 and B at -2 s, and
		// the sync frames stay aligned.
		TimeSpan latestStart = anchored.Max(x => x.Start());
		foreach (Track track in m_tracks)
		{ track.SetShift(track.HasOverride() ? track.Shift() - latestStart : -track.Start()); }
		// The end of the overlap is the earliest shifted time of any track's last frame.
		return m_tracks.Min(x => x.End());
	}

	private (int, int) CountTimelineFrames(TimeSpan end)
	{
		int count = 0;
		int first = -1;
		Track reference = m_tracks[m_referenceIndex];
		int length = reference.Offsets().Length;
		// Allows half a reference frame of tolerance; at 30 fps that adds about 16.7 ms.
		end += cytaRia.TimeSpanHelper.FromSecondsPrecise(0.5 / reference.Model().GetVideoFrame().GetFrameRate());
		for (int i = 0; i < length; ++i)
		{
			TimeSpan time = reference.GetOffset(i);
			if (time > end) { break; }
			// Reference frames before zero are skipped, and first records the earliest kept one;
			// if none are kept, first stays -1 and the timeline has no rows.
			if (time >= TimeSpan.Zero)
			{
				if (count == 0) { first = i; }
				count++;
			}
		}
		return (count, first);
	}

	private void FillTimeline(int first)
	{
		int rows = m_timeline.GetLength(0);
		for (int i = 0; i < rows; i++)
		{
			int frame = first + i;
			TimeSpan center = m_tracks[m_referenceIndex].GetOffset(frame);
			for (int j = 0; j < m_tracks.Count; j++)
			{ m_timeline[i, j] = j == m_referenceIndex ? frame : GetNearestFrameIndex(j, center); }
		}
	}

	private int GetNearestFrameIndex(int index, TimeSpan at)
	{
		Track track = m_tracks[index];
		double frameRate = track.Model().GetVideoFrame().GetFrameRate();
		int frameCount = track.Model().GetFrameCount();
		int lastIndex = frameCount - 1;
		// Starting guess from elapsed time times frame rate, clamped to valid frames; at 30 fps, 1
		// s after the start guesses frame 30.
		int a = Math.Min(lastIndex, Math.Max(0, (int)Math.Round((at - track.Start()).TotalSeconds * frameRate)));
		TimeSpan time = track.GetOffset(a) - at;
		double nearest = time.TotalMilliseconds;
		// A guess later than the target walks backward; otherwise it walks forward.
		int direct = nearest > 0 ? -1 : 1;
		while (true)
		{
			int b = a + direct;
			if (b < 0 || b >= frameCount) { return a; }
			time = track.GetOffset(b) - at;
			double dt = time.TotalMilliseconds;
			// Stops as soon as the distance grows; an equal distance keeps walking.
			if (Math.Abs(dt) > Math.Abs(nearest)) { return a; }
			a = b;
			nearest = dt;
		}
	}

	/// <summary>タイムライン上の位置に対応する、指定した記録のフレームを返す。</summary>
	public int GetTimelineIndex(int row, int column)
	{
		if (row < 0) { return -1; }
		// Rows before the timeline map to -1, and rows past it map to the track's frame count, one
		// past its last frame.
		return row < m_timeline.GetLength(0) ? m_timeline[row, column] : m_tracks[column].Model().GetFrameCount();
	}

	/// <summary>
	/// Translates between lane numbers 0 to 2 and the Color, Depth and Auxiliary kinds.
	/// </summary>
	private static class KindHelper
	{
		public static TrackKind KindFromIndex(int index)
		{ switch (index) {
			case 0: return TrackKind.Color;
			case 1: return TrackKind.Depth;
			case 2: return TrackKind.Auxiliary;
			default: throw new NotSupportedException();
		} }
		public static int IndexFromKind(TrackKind kind)
		{ switch (kind) {
			case TrackKind.Color: return 0;
			case TrackKind.Depth: return 1;
			case TrackKind.Auxiliary: return 2;
			default: throw new NotSupportedException();
		} }
		/// <summary>
		/// True exactly for the three lane kinds, which Capture handles one item per track.
		/// </summary>
		public static bool IsSpecialKind(TrackKind kind) { return kind == TrackKind.Depth || kind == TrackKind.Color || kind == TrackKind.Auxiliary; }
	}

	/// <summary>
	/// Holds the combined current frame: byte ranges copied from each track's reader, indexed by
	/// entry and item.
	/// </summary>
	private sealed class StateBuffer : IFrameReader
	{
		private readonly Sequencer    m_owner;
		/// <summary>
		/// Starts at 1,048,576 bytes and grows through EnsureCapacity, so callers must re-read
		/// GetBytes after each Capture.
		/// </summary>
		private          byte[]       m_buffer   = new byte[1048576];
		private          BufferSpan[][] m_spans  = new BufferSpan[0][];
		/// <summary>
		/// Ranges from -1 (before the first frame) to the frame count (past the last).
		/// </summary>
		private          int          m_position = -1;

		public StateBuffer(Sequencer owner)
		{
			m_owner = owner;
		}

		public bool IsValid()
		{
			if (m_owner.m_tracks.Any())
			{ return m_owner.m_tracks.All(x => x.Model().GetReader().IsValid()); }
			return false;
		}

		public int GetLength() { return m_position; }

		private void SetPosition(int position) { m_position = position; }

		public byte[] GetBytes() { return m_buffer; }

		public IOException GetError()
		{
			// Reports the first error found, in track order.
			return m_owner.m_tracks.Select(x => x.Model().GetReader().GetError()).FirstOrDefault(x => x != null);
		}

		public void Locate(int entry, int item, out int length, out int offset)
		{
			if (entry < 0 || entry >= m_spans.Length) { throw new ArgumentOutOfRangeException(StringLookup.Get(-1322484959)); }
			BufferSpan[] row = m_spans[entry];
			if (item < 0 || item >= row.Length) { throw new ArgumentOutOfRangeException(StringLookup.Get(-1322484940)); }
			BufferSpan span = row[item];
			offset = span.Offset;
			length = span.Length;
		}

		public TimeSpan? GetTime(int entry, int item)
		{
			if (entry < 0 || entry >= m_spans.Length) { throw new ArgumentOutOfRangeException(StringLookup.Get(-1322484981)); }
			if (item < 0 || item >= m_spans[entry].Length) { throw new ArgumentOutOfRangeException(StringLookup.Get(-1322484962)); }
			// A lane entry's item number is a track index; other entries are primary or header.
			int lane = Array.IndexOf(m_owner.m_laneIndices, entry);
			if (lane < 0)
			{
				if (entry == m_owner.m_primaryEntryIndex)
				{
					int start = 0;
					foreach (Track selected in m_owner.m_tracks.Where(x => x.IsSelected()))
					{
						int count = selected.PrimaryLane().children.Count;
						// Example: with selected tracks holding 2 and 3 items, item 3 is item 1 of
						// the second track.
						if (item >= start && item < start + count)
						{ return selected.GetTimeRange(selected.PrimaryIndex(), item - start); }
						start += count;
					}
				}
				else if (entry == m_owner.m_headerEntryIndex)
				{
					Track reference = m_owner.m_tracks[m_owner.m_referenceIndex];
					return reference.GetTimeRange(reference.HeaderIndex(), item);
				}
				return null;
			}
			Track track = m_owner.m_tracks[item];
			// Times come from the track's reader, shifted onto the combined timeline.
			return track.GetTimeRange(track.Indices()[lane], track.Slot());
		}

		/// <summary>指定したフレームのデータを全ての記録から集めて、バッファに格納する。</summary>
		public bool Capture(int index)
		{
			// Clamps the position to -1 through the frame count.
			if (index < 0) { SetPosition(-1); }
			else if (index >= m_owner.GetFrameCount()) { SetPosition(m_owner.GetFrameCount()); }
			else { SetPosition(index); }

			List<ChunkNode> entries = m_owner.m_videoFrame.Entries;
			int entryCount = entries.Count;
			// Span arrays are resized to match the current entries, since a Refresh may have
			// changed them.
			if (m_spans.Length != entryCount) { m_spans = new BufferSpan[entryCount][]; }
			for (int e = 0; e < entryCount; ++e)
			{
				int itemCount = entries[e].children.Count;
				BufferSpan[] row = m_spans[e];
				if (row == null || row.Length != itemCount) { m_spans[e] = new BufferSpan[itemCount]; }
			}

			bool ready = true;
			// Every track is asked to move, even after one fails, so all sessions stay on the same
			// row.
			for (int t = 0; t < m_owner.m_tracks.Count; ++t)
			{
				Track track = m_owner.m_tracks[t];
				int frame = m_owner.GetTimelineIndex(GetLength(), t);
				if (!track.Model().IsFrameReady(frame)) { ready = false; }
			}
			if (!ready)
			{
				// On failure all spans are zeroed, so stale ranges from an earlier frame cannot be
				// read.
				for (int e = 0; e < entryCount; ++e)
				{
					int itemCount = entries[e].children.Count;
					BufferSpan[] row = m_spans[e];
					for (int k = 0; k < itemCount; ++k)
					{ row[k] = default(BufferSpan); }
				}
				return false;
			}

			// Data is packed back to back into m_buffer in entry order.
			int offset = 0;
			for (int e = 0; e < entryCount; ++e)
			{
				BufferSpan[] row = m_spans[e];
				TrackKind kind = entries[e].GetFormat();
				if (KindHelper.IsSpecialKind(kind))
				{
					int lane = KindHelper.IndexFromKind(kind);
					for (int t = 0; t < m_owner.m_tracks.Count; ++t)
					{
						Track track = m_owner.m_tracks[t];
						IFrameReader reader = track.Model().GetReader();
						// Each track's bytes come from its own lane entry at its slot, and land at
						// the track's index in the row.
						reader.Locate(track.Indices()[lane], track.Slot(), out int length, out int source);
						EnsureCapacity(offset + length);
						Buffer.BlockCopy(reader.GetBytes(), source, m_buffer, offset, length);
						row[t] = new BufferSpan(offset, length);
						offset += length;
					}
				}
				else if (kind == TrackKind.Primary)
				{
					// Primary items are numbered across the selected tracks in the same
					// concatenated order that GetTime uses.
					int slot = 0;
					foreach (Track track in m_owner.m_tracks.Where(x => x.IsSelected()))
					{
						IFrameReader reader = track.Model().GetReader();
						int count = track.PrimaryLane().children.Count;
						for (int i = 0; i < count; ++i)
						{
							reader.Locate(track.PrimaryIndex(), i, out int length, out int source);
							EnsureCapacity(offset + length);
							Buffer.BlockCopy(reader.GetBytes(), source, m_buffer, offset, length);
							row[slot++] = new BufferSpan(offset, length);
							offset += length;
						}
					}
				}
				else if (kind == TrackKind.Header)
				{
					Track reference = m_owner.m_tracks[m_owner.m_referenceIndex];
					IFrameReader reader = reference.Model().GetReader();
					int count = reference.HeaderLane().children.Count;
					for (int i = 0; i < count; ++i)
					{
						reader.Locate(reference.HeaderIndex(), i, out int length, out int source);
						EnsureCapacity(offset + length);
						Buffer.BlockCopy(reader.GetBytes(), source, m_buffer, offset, length);
						row[i] = new BufferSpan(offset, length);
						offset += length;
					}
				}
				else { throw new NotSupportedException(); }
			}
			return true;
		}

		public void Clear()
		{
			m_spans = new BufferSpan[0][];
			SetPosition(-1);
		}

		private void EnsureCapacity(int size)
		{
			if (size <= m_buffer.Length) { return; }
			// Growth doubles the requested size and copies the old contents, so ranges recorded
			// earlier in this capture stay valid.
			byte[] grown = new byte[size * 2];
			Buffer.BlockCopy(m_buffer, 0, grown, 0, m_buffer.Length);
			m_buffer = grown;
		}

		internal struct BufferSpan
		{
			public readonly int Offset;
			public readonly int Length;

			public BufferSpan(int offset, int length)
			{
				Offset = offset;
				Length = length;
			}
		}
	}

	/// <summary>
	/// Wraps one added session with its per-frame timestamps, its chosen lane children, and the
	/// shift that places it on the combined timeline.
	/// </summary>
	private sealed class Track
	{
		private readonly IFrameSession    m_model;
		private readonly int              m_slot;
		/// <summary>
		/// Unshifted time of each frame, one per frame, rising after InterpolateOffsets.
		/// </summary>
		private readonly TimeSpan[]       m_offsets;
		private readonly ChunkNode        m_primaryLane;
		private readonly BinaryRecordSet  m_primaryColumns;
		private readonly ChunkNode        m_headerLane;
		private readonly BinaryRecordSet  m_headerColumns;
		private          int?             m_override;
		/// <summary>
		/// Added to every offset and reader time to place the track on the combined timeline.
		/// </summary>
		private          TimeSpan         m_shift;
		/// <summary>
		/// Per lane, the segment index in the session, or -1 when absent.
		/// </summary>
		private readonly int[]            m_indices = new int[3];
		private readonly MetadataRecord[] m_lanes   = new MetadataRecord[3];
		private readonly SerializedData[] m_columns = new SerializedData[3];
		private readonly int              m_primaryIndex = -1;
		private readonly int              m_headerIndex  = -1;

		public Track(IFrameSession model, int slot, TimeSpan?[] offsets)
		{
			m_model = model;
			m_slot = slot;
			// Gaps are filled first, and then times that fail to advance are spread evenly.
			m_offsets = BuildOffsets(offsets);
			InterpolateOffsets();
			for (int lane = 0; lane < 3; ++lane)
			{
				TrackKind kind = KindHelper.KindFromIndex(lane);
				(int, ChunkNode, BinaryRecordSet) found = FindContainer(kind);
				Indices()[lane] = found.Item1;
				// Each lane keeps only the child and record column at this track's slot.
				Lanes()[lane] = found.Item2?.children?[slot];
				Columns()[lane] = found.Item3?.Records?[slot];
			}
			// Primary and header segments are looked up only for slot 0, so tracks with any other
			// slot are never selected or header-active.
			if (slot == 0)
			{
				(int, ChunkNode, BinaryRecordSet) found = FindContainer(TrackKind.Primary);
				m_primaryIndex = found.Item1;
				m_primaryLane = found.Item2;
				m_primaryColumns = found.Item3;
				found = FindContainer(TrackKind.Header);
				m_headerIndex = found.Item1;
				m_headerLane = found.Item2;
				m_headerColumns = found.Item3;
			}
			// A track needs a Color or a Depth segment.
			if (!HasPrimary() && !HasSecondary()) { throw new NotSupportedException(StringLookup.Get(-1322484785)); }
		}

		public IFrameSession Model() { return m_model; }

		public int Slot() { return m_slot; }

		public TimeSpan[] Offsets() { return m_offsets; }

		/// <summary>
		/// Checks lane 0, the Color lane.
		/// </summary>
		public bool HasPrimary() { return Indices()[0] >= 0; }

		public bool HasSecondary() { return Indices()[1] >= 0; }

		public bool IsSelected() { return PrimaryIndex() >= 0; }

		public bool IsHeaderActive() { return HeaderIndex() >= 0; }

		public int[] Indices() { return m_indices; }

		public MetadataRecord[] Lanes() { return m_lanes; }

		public SerializedData[] Columns() { return m_columns; }

		public int PrimaryIndex() { return m_primaryIndex; }

		public ChunkNode PrimaryLane() { return m_primaryLane; }

		public BinaryRecordSet PrimaryColumns() { return m_primaryColumns; }

		public int HeaderIndex() { return m_headerIndex; }

		public ChunkNode HeaderLane() { return m_headerLane; }

		public BinaryRecordSet HeaderColumns() { return m_headerColumns; }

		public bool HasOverride() { return Override().HasValue; }

		public int? Override() { return m_override; }

		public void SetOverride(int? value) { m_override = value; }

		public TimeSpan Shift() { return m_shift; }

		public void SetShift(TimeSpan shift) { m_shift = shift; }

		public TimeSpan Start() { return GetOffset(0); }

		public TimeSpan End() { return GetOffset(Offsets().Length - 1); }

		public TimeSpan? ShiftBy(TimeSpan? time)
		{
			if (!time.HasValue) { return null; }
			return time.Value + Shift();
		}

		public TimeSpan ShiftBy(TimeSpan time) { return time + Shift(); }

		public TimeSpan? GetTimeRange(int entry, int item) { return ShiftBy(Model().GetReader().GetTime(entry, item)); }

		public TimeSpan GetOffset(int index) { return ShiftBy(Offsets()[index]); }

		/// <summary>
		/// Tracks are the same kind when both have, or both lack, a Color lane.
		/// </summary>
		public bool SameKindAs(Track other) { return other.HasPrimary() == HasPrimary(); }

		private (int, ChunkNode, BinaryRecordSet) FindContainer(TrackKind kind)
		{
			List<IFrameContainer> containers = Model().GetVideoFrame().GetSegments().ToList();
			List<ISkeletonGroup> groups = Model().GetSkeletonFrames().GetSkeletons().ToList();
			for (int i = 0; i < containers.Count; ++i)
			{
				IFrameContainer container = containers[i];
				// Picks the first segment of the requested kind, and pairs it with the skeleton
				// group at the same index.
				if (container.GetFormat() == kind)
				{ return (i, new ChunkNode(container), new BinaryRecordSet(groups[i])); }
			}
			return (-1, null, null);
		}

		// 時刻が指定されていないフレームは直前の時刻からフレームレートで補う。
		private TimeSpan[] BuildOffsets(TimeSpan?[] known)
		{
			TimeSpan[] result = new TimeSpan[Model().GetFrameCount()];
			double frameRate = Model().GetVideoFrame().GetFrameRate();
			// Starts one frame before zero, so with no known times frame i lands at i/frameRate.
			TimeSpan last = cytaRia.TimeSpanHelper.FromSecondsPrecise(-1d / frameRate);
			int gap = 0;
			for (int i = 0; i < result.Length; ++i)
			{
				TimeSpan? value = known == null ? null : known[i];
				if (value.HasValue)
				{
					result[i] = last = value.Value;
					gap = 0;
				}
				else
				{
					gap++;
					// Unknown frames continue from the last known time at the frame rate; at 10
					// fps, known times [none, 1.0 s, none] become [0, 1.0 s, 1.1 s].
					result[i] = last + cytaRia.TimeSpanHelper.FromSecondsPrecise(gap / frameRate);
				}
			}
			return result;
		}

		// 時刻が進まないフレームを前後の時刻で補間する。
		private void InterpolateOffsets()
		{
			TimeSpan[] offsets = Offsets();
			if (offsets.Length == 0) { return; }
			TimeSpan last = offsets[0];
			int lastIndex = 0;
			for (int i = 1; i < offsets.Length; ++i)
			{
				TimeSpan current = offsets[i];
				// Only a strictly later time counts as progress; equal or earlier times are
				// overwritten.
				if (current > last)
				{
					if (i - lastIndex > 1)
					{
						// Spreads the stalled frames evenly: [0, 0, 0, 300 ms] becomes [0, 100,
						// 200, 300 ms].
						double step = (current - last).TotalMilliseconds / (i - lastIndex);
						for (int j = lastIndex + 1; j < i; ++j)
						{ offsets[j] = last.Add(cytaRia.TimeSpanHelper.FromMillisecondsPrecise(step * (j - lastIndex))); }
					}
					last = current;
					lastIndex = i;
				}
			}
			// Frames after the last rise are extended at 1000/frameRate ms each.
			if (lastIndex < offsets.Length - 1)
			{
				double frameRate = Model().GetVideoFrame().GetFrameRate();
				double step = 1000d / frameRate;
				for (int j = lastIndex + 1; j < offsets.Length; ++j)
				{ offsets[j] = last.Add(cytaRia.TimeSpanHelper.FromMillisecondsPrecise(step * (j - lastIndex))); }
			}
		}
	}
}
