/*
 * Trims recorded skeleton takes to a new frame range and provides the codecs and helpers used when
 * frames are encoded, decoded and displayed. SkeletonTakeTrimmer turns a frame range, an index
 * list or a mapping function into one function from output frame to original frame. It then
 * deserializes the take set, rebuilds or drops each take against that function, and writes the
 * result back into the same serialized data. SkeletonCodec, BayerCodec and LayeredCodec each pair
 * a codec type id with a transform (LZ4, a word buffer or a plain copy) and expose the metadata
 * and statistics stored beside frames. The remaining classes suspend redraw on Windows Forms
 * controls, run a WPF dispatcher on a background thread, and keep a table of per-segment counts
 * whose running sums locate entries in a flat buffer.
 */
using System;
using System.Linq;

internal sealed class SkeletonTakeTrimmer : IImageDrawer
{
    /// <summary>
    /// Output frame f maps to original frame startFrame + f for f from 0 up to, but not including,
    /// endFrame - startFrame. For example, with start 100 and end 150 there are 50 output frames:
    /// frame 0 maps to 100, frame 49 to 149, and frame 50 to -1.
    /// </summary>
    public void Draw(SerializedData data, Int32 startFrame, Int32 endFrame)
    {
        var scope = new FrameRangeMapper();
        scope.RangeStart = startFrame;
        scope.RangeEnd = endFrame;
        TrimTakes(data, scope.MapFrame, scope.RangeEnd - scope.RangeStart);
    }

    /// <summary>
    /// Returns -1 for negative frames and for frames past the range length. If endFrame is not
    /// greater than startFrame, no frame maps, so TrimTakes removes every take.
    /// </summary>
    private static Int32 ToOriginalFrame(Int32 frame, Int32 startFrame, Int32 endFrame)
    {
        Int32 offset = frame;
        if (offset < 0) return -1;

        Int32 rangeEnd = endFrame;
        if (offset < rangeEnd - startFrame)
            return startFrame + frame;
        return -1;
    }

    /// <summary>
    /// Entry i of the list is the original frame shown at output frame i. A null list gives a frame
    /// count of 0, so no take finds any frame and all takes are removed.
    /// </summary>
    public void DrawIndexed(SerializedData data, System.Collections.Generic.IReadOnlyList<Int32> frame2OrigFrame)
    {
        var scope = new FrameListMapper();
        scope.Frames = frame2OrigFrame;
        TrimTakes(data, scope.MapFromList, scope.Frames?.Count ?? 0);
    }

    private static Int32 ToOriginalFrame(Int32 frame, System.Collections.Generic.IReadOnlyList<Int32> frame2OrigFrame)
    {
        System.Collections.Generic.IReadOnlyList<Int32> raw = frame2OrigFrame;
        if (null == raw) return -1;
        // Only the index is bounds-checked here. A negative value stored in the list passes
        // through and is then treated as unmapped by the origFrame >= 0 test in TrimTakes.
        return frame >= frame2OrigFrame.Count || frame < 0 ? -1 : frame2OrigFrame[frame];
    }

    /// <summary>
    /// The caller's function is wrapped so that it is only invoked for frames 0 through frameCount
    /// - 1. Any other frame yields -1 without calling it.
    /// </summary>
    public void DrawMapped(SerializedData data, System.Func<Int32, Int32> frame2OrigFrame, Int32 frameCount)
    {
        var scope = new FrameLimitMapper();
        scope.FrameLimit = frameCount;
        scope.Mapping = frame2OrigFrame;
        System.Func<Int32, Int32> evaluator = scope.MapWithinLimit;
        TrimTakes(data, evaluator, scope.FrameLimit);
    }

    /// <summary>
    /// Data that is null or empty is left untouched. Otherwise the take set is decoded, trimmed and
    /// re-encoded into the same SerializedData instance.
    /// </summary>
    private void TrimTakes(SerializedData data, System.Func<Int32, Int32> frame2OrigFrame, Int32 frameCount)
    {
        if (null != data.GetBytes() && data.GetBytes().Length > 0)
        {
            SkeletonDataSet modifier = new SkeletonDataSet();
            modifier.Deserialize(data.GetBytes());
            data.SetData(TrimTakes(modifier, frame2OrigFrame, frameCount).Serialize());
        }
    }

    private SkeletonDataSet TrimTakes(SkeletonDataSet tpd, System.Func<Int32, Int32> frame2OrigFrame, Int32 frameCount)
    {
        System.Int32 end, start, takeIndex;

        // The takes are copied into a new list, so removals and replacements happen there rather
        // than in whatever tpd returned.
        System.Collections.Generic.List<zalleLixSkeletonModels.TakeData> newTakeData = new System.Collections.Generic.List<zalleLixSkeletonModels.TakeData>(tpd.GetTakes());

        // The loop walks backwards, so RemoveAt only shifts entries that have already been
        // handled.
        for (takeIndex = newTakeData.Count - 1; takeIndex >= 0; takeIndex--)
        {
            var tData = newTakeData[takeIndex];
            start = -1;
            end = -1;
            // Because frames are scanned in ascending order, start ends up as the first output
            // frame whose original lies in the take and end as the last. Unmatched frames between
            // them still fall inside the kept span.
            for (var frame = 0; frame < frameCount; frame++)
            {
                var origFrame = frame2OrigFrame(frame);
                if (origFrame >= 0 && tData.IsFrameIn(origFrame))
                {
                    if (start < 0 || frame < start)
                        start = frame;
                    if (end < 0 || frame > end)
                        end = frame;
                }
            }

            // A take is dropped if no frame matched or if end - start is under 10, meaning fewer
            // than 11 frames. For example, hits from 5 to 14 (difference 9) drop the take, while
            // hits from 5 to 15 keep it.
            if (start < 0 || end < 0 || end - start < 10)
            {
                newTakeData.RemoveAt(takeIndex);
                continue;
            }
            // The end is made exclusive, so the kept example becomes TakeData(5, 16).
            end++;
            zalleLixSkeletonModels.TakeData takeData = new zalleLixSkeletonModels.TakeData(start, end);
            // Each output frame in the span is mapped back to its original frame to find a T-pose
            // there. Only the first T-pose with that FrameIndex is copied, and its frame is
            // rewritten to the output frame number.
            for (var frame = start; frame < end; frame++)
            {
                var matcher = new TakeFrameMatcher();
                matcher.TargetFrame = frame2OrigFrame(frame);
                var tpose = (matcher.TargetFrame < 0) ? null : tData.TPoses.FirstOrDefault(matcher.Matches);
                if (tpose != null)
                {
                    takeData.AddTPose(new zalleLixSkeletonModels.ActorTPoseData(tpose.TrackingId,
                        tpose.IsTPoseCandidate,
                        tpose.TPoseMismatch,
                        frame));
                }
            }

            newTakeData[takeIndex] = takeData;
        }

        // Actor heights carry over unchanged. Surviving takes keep their original order, because
        // each one is replaced at its own index.
        SkeletonDataSet result = new SkeletonDataSet();
        result.AddActorHeights(tpd.GetActorHeights());
        result.AddTakes(newTakeData);
        return result;
    }

    /// <summary>
    /// FrameRangeMapper holds the range so that the static mapping can be passed as a
    /// Func&lt;Int32, Int32&gt;.
    /// </summary>
    private sealed class FrameRangeMapper
    {
        public Int32 RangeStart;
        public Int32 RangeEnd;

        internal Int32 MapFrame(Int32 frame)
        { return SkeletonTakeTrimmer.ToOriginalFrame(frame, RangeStart, RangeEnd); }
    }

    /// <summary>
    /// TakeFrameMatcher holds the target frame so that Matches can be used as a FirstOrDefault
    /// predicate. It is rebuilt for each output frame.
    /// </summary>
    private sealed class TakeFrameMatcher
    {
        public Int32 TargetFrame;

        internal Boolean Matches(zalleLixSkeletonModels.ActorTPoseData tp)
        { return tp.FrameIndex == TargetFrame; }
    }

    private sealed class FrameListMapper
    {
        public System.Collections.Generic.IReadOnlyList<Int32> Frames;

        internal Int32 MapFromList(Int32 frame)
        { return SkeletonTakeTrimmer.ToOriginalFrame(frame, Frames); }
    }

    private sealed class FrameLimitMapper
    {
        public Int32 FrameLimit;
        public System.Func<Int32, Int32> Mapping;

        /// <summary>
        /// Frames that are negative or at or beyond FrameLimit return -1 before Mapping is called.
        /// </summary>
        internal Int32 MapWithinLimit(Int32 frame)
        {
            Int32 r = 0;
            if (r > frame) return -1;
            if (frame >= FrameLimit) return -1;
            return Mapping(frame);
        }
    }
}
/// <summary>
/// SkeletonCodec carries the skeleton config for the metadata record and the take set for the
/// serialized data. Frame bytes pass through it unchanged.
/// </summary>
internal sealed class SkeletonCodec : IFrameProcessor
{
    private readonly SkeletonModelConfig config;
    private readonly ellaZa.Codecs.CodecTypeId codecType;
    private readonly INamedItem name;
    /// <summary>
    /// This field stays null until SetTakes is called; while it is null, GetSerializedData stores
    /// null data.
    /// </summary>
    private SkeletonDataSet takes;

    public SkeletonCodec(SkeletonModelConfig codec, INamedItem bayerPattern)
    {
        config = codec;
        name = bayerPattern;
        codecType = ellaZa.Codecs.CodecTypeId.Skeleton;
    }

    public ISkeletonFrame GetSource()
    {
        SkeletonCodec @this = this;
        var tmp = @this.config;
        return tmp;
    }

    public SkeletonDataSet GetTakes()
    {
        SkeletonCodec @this = this;
        var tmp = @this.takes;
        return tmp;
    }

    public void SetTakes(SkeletonDataSet value)
    {
        this.takes = value;
    }

    public TrackKind GetTrackKind()
    {
        return TrackKind.Skeleton;
    }

    /// <summary>
    /// The record is keyed by the name item. Its version field holds the Skeleton codec type id
    /// cast to Int16, and its data holds the config bytes.
    /// </summary>
    public MetadataRecord GetFrameMetadata()
    {
        SkeletonCodec @this = this;
        MetadataRecord r = new MetadataRecord(@this.name);
        r.SetVersion((System.Int16)(@this.codecType));
        r.SetData(@this.config.ToBytes());
        return r;
    }

    public SerializedData GetSerializedData()
    {
        var r = new SerializedData();
        var dataSet = takes;
        if (dataSet == null)
        {
            r.SetData(null);
        }
        else
        {
            r.SetData(dataSet.Serialize());
        }
        return r;
    }

    public bool IsReady()
    {
        return true;
    }

    /// <summary>
    /// Copies length bytes unchanged and reports them as written. BlockCopy throws if either array
    /// is shorter than length.
    /// </summary>
    public Int32 Process(Byte[] input, Int32 length, Byte[] output)
    {
        System.Buffer.BlockCopy(input, 0, output, 0, length);
        return length;
    }
}
/// <summary>
/// BayerCodec encodes Bayer frames either with LZ4 or as a plain copy. It exposes the depth
/// calibration header as frame metadata and its own statistics as serialized data.
/// </summary>
internal sealed class BayerCodec : IStreamedFrameSource, IFrameProcessor
{
    private readonly DepthCalibration header;
    private readonly INamedItem name;
    private readonly ICodecTransform compressor;
    private readonly ellaZa.Codecs.CodecTypeId codecType;
    private readonly Statistics statistics = new Statistics();

    public BayerCodec(
        System.Boolean isCompressed,
        DepthCalibration header,
        INamedItem bayerPattern = null)
    {
        this.header = header;
        this.name = bayerPattern;
        // A single flag selects both the type id written to metadata and the transform used by
        // Process, so the two always agree.
        this.codecType = isCompressed
            ? ellaZa.Codecs.CodecTypeId.BayerSubtractedBackgroundLz4
            : ellaZa.Codecs.CodecTypeId.BayerUncompressed;
        ICodecTransform compressor;
        if (!isCompressed)
        {
            compressor = new BlockCopier();
        }
        else
        {
            compressor = new Lz4Codec();
        }
        this.compressor = compressor;
    }

    /// <summary>
    /// Returns true only for the uncompressed type; an LZ4-configured codec always reports not
    /// ready.
    /// </summary>
    public Boolean IsReady()
    {
        BayerCodec @this = this;
        return @this.codecType == ellaZa.Codecs.CodecTypeId.BayerUncompressed;
    }

    public TrackKind GetTrackKind()
    {
        return TrackKind.Bayer;
    }

    public IBayerFrameMetadata GetFrameSource()
    {
        BayerCodec @this = this;
        return @this.header;
    }

    public Statistics GetStreamSource()
    {
        BayerCodec @this = this;
        return @this.statistics;
    }

    public MetadataRecord GetFrameMetadata()
    {
        BayerCodec @this = this;
        MetadataRecord r = new MetadataRecord(@this.name);
        r.SetVersion((System.Int16)(@this.codecType));
        r.SetData(@this.header.Payload());
        return r;
    }

    public SerializedData GetSerializedData()
    {
        var r = new SerializedData();
        r.SetData(this.statistics.Serialize());
        return r;
    }

    /// <summary>
    /// Encodes into the output buffer starting at offset 0 and returns the number of bytes the
    /// compressor wrote.
    /// </summary>
    public Int32 Process(Byte[] input, Int32 length, Byte[] output)
    {
        BayerCodec @this = this;
        var written = @this.compressor.Encode(input, 0, length, output, output.Length);
        return written;
    }
}

/// <summary>
/// RedrawControl sends the Win32 WM_SETREDRAW message straight to the control's default window
/// procedure. Calls should be paired, Suppress first and then Resume, so that painting is switched
/// back on.
/// </summary>
internal static class RedrawControl
{
    private const int WM_SETREDRAW = 11;

    /// <summary>
    /// A wParam of zero turns redraw off. Changes made to the control afterwards are not painted
    /// until redraw is resumed.
    /// </summary>
    public static void SuppressRedraw(System.Windows.Forms.Control control)
    {
        System.Windows.Forms.Message msg = System.Windows.Forms.Message.Create(control.Handle, WM_SETREDRAW, System.IntPtr.Zero, System.IntPtr.Zero);
        System.Windows.Forms.NativeWindow window = System.Windows.Forms.NativeWindow.FromHandle(control.Handle);
        window.DefWndProc(ref msg);
    }

    /// <summary>
    /// A wParam of one turns redraw back on. Invalidate then forces a repaint, because changes made
    /// while redraw was off were never drawn.
    /// </summary>
    public static void ResumeRedraw(System.Windows.Forms.Control control)
    {
        System.IntPtr enable = new System.IntPtr(1);
        System.Windows.Forms.Message msg = System.Windows.Forms.Message.Create(control.Handle, WM_SETREDRAW, enable, System.IntPtr.Zero);
        System.Windows.Forms.NativeWindow window = System.Windows.Forms.NativeWindow.FromHandle(control.Handle);
        window.DefWndProc(ref msg);
        control.Invalidate();
    }
}
/// <summary>
/// DispatcherThread runs a WPF dispatcher on a dedicated background thread, so queued actions
/// execute one at a time on that thread. Being a background thread, it does not keep the process
/// alive.
/// </summary>
internal sealed class DispatcherThread : System.IDisposable
{
    private readonly System.Threading.Thread thread;
    private System.Windows.Threading.Dispatcher dispatcher;
    private System.Boolean disposed;
    private readonly System.Object syncRoot = new System.Object();

    public DispatcherThread()
    {
        thread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(RunDispatcher))
        {
            IsBackground = true,
            Name = StringLookup.rd(-1322490641)
        };
        // Start a thread that will run a dispatcher, and block this constructor until it's ready
        using (var queueStartedEvent = new System.Threading.ManualResetEventSlim())
        {
            thread.Start(queueStartedEvent);
            // Waiting until the new thread signals guarantees that the dispatcher field is set
            // before RunSync, RunAsync or Dispose can use it.
            queueStartedEvent.Wait();
        }
    }

    /// <summary>
    /// Dispose can be called more than once; later calls return early. Send priority puts the
    /// shutdown ahead of other queued work, after which Dispatcher.Run returns and the thread ends.
    /// </summary>
    public void Dispose()
    {
        lock (syncRoot)
        {
            if (disposed) return;
            dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Send);
            disposed = true;
        }
    }

    /// <summary>
    /// Blocks the caller until the handler has run on the dispatcher thread.
    /// </summary>
    public void RunSync(
        System.Action handler)
    {
        this.dispatcher.Invoke(handler);
    }

    /// <summary>
    /// Queues the handler and returns without waiting for it to run.
    /// </summary>
    public void RunAsync(
        System.Action handler)
    {
        this.dispatcher.BeginInvoke(handler);
    }

    /// <summary>
    /// CurrentDispatcher creates the dispatcher bound to this new thread, which is why it must be
    /// captured here rather than in the constructor.
    /// </summary>
    private void RunDispatcher(object state)
    {
        System.Threading.ManualResetEventSlim queueStarted = (System.Threading.ManualResetEventSlim)state;
        lock (this.syncRoot)
        {
            this.dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }
        queueStarted.Set();

        // Run pumps the queue and blocks this thread until shutdown.
        System.Windows.Threading.Dispatcher.Run();
    }
}
/// <summary>
/// SkeletonIndexTable stores one row of counts per segment of a frame. Summing the counts that come
/// before an entry gives that entry's position in a flat buffer.
/// </summary>
internal sealed class SkeletonIndexTable : IBinaryPersistable
{
    private Int32 tag;
    private Int32 byteOffset;
    private Int32[][] rows;

    public SkeletonIndexTable(IVideoFrame data)
    {
        var roots = data.GetSegments().ToList();
        // The row shapes come from the frame's segments and item counts. Deserialize later fills
        // these shapes without reading any lengths from the stream.
        this.rows = new Int32[roots.Count][];

        // The byte offset is the serialized size: 4 bytes for the tag plus 4 per entry. For
        // example, segments with 3 and 2 items give 4 + 12 + 8 = 24, exactly what Serialize
        // writes.
        this.SetByteOffset(4);
        for (Int32 i = 0; i < this.rows.Length; i++)
        {
            this.rows[i] = new Int32[roots[i].GetItems().Count()];

            this.SetByteOffset(this.GetByteOffset() + this.rows[i].Length * 4);
        }
    }

    public Int32 GetTag()
    {
        var @this = this;
        return @this.tag;
    }

    public void SetTag(
        Int32 coordDimensions)
    {
        this.tag = coordDimensions;
    }

    public Int32 GetByteOffset()
    {
        var @this = this;
        return @this.byteOffset;
    }

    private void SetByteOffset(
        Int32 value)
    {
        this.byteOffset = value;
    }

    public Int32 GetRowCount()
    {
        var @this = this;
        return @this.rows.Length;
    }

    public Int32 GetRowLength(
        Int32 idx)
    {
        var @this = this;
        return @this.rows[idx].Length;
    }

    public void SetValue(
        Int32 idx1,
        Int32 idx2,
        Int32 value)
    {
        var @this = this;
        @this.rows[idx1][idx2] = value;
    }

    /// <summary>
    /// skipByteSize sums every value in earlier rows plus the values before idx2 in row idx1, and
    /// skipPointCount is the entry itself. For example, with rows [[2,3],[4]], LocateEntry(1,0)
    /// gives a skip of 5 and a count of 4.
    /// </summary>
    public void LocateEntry(
        Int32 idx1,
        Int32 idx2,
        out Int32 skipPointCount,
        out Int32 skipByteSize)
    {
        var @this = this;
        skipByteSize = 0;
        for (Int32 i = 0; i <= idx1; i++)
        {
            for (Int32 j = 0; j < (i == idx1 ? idx2 : @this.rows[i].Length); j++)
            {
                skipByteSize += @this.rows[i][j];
            }
        }
        skipPointCount = @this.rows[idx1][idx2];
    }

    /// <summary>
    /// Returns the total of all entries; the rows [[2,3],[4]] give 4 + 5 = 9. At least one row is
    /// needed and the last row must be non-empty, otherwise an index becomes -1 and the array
    /// access throws.
    /// </summary>
    public Int32 GetLastIndex()
    {
        var @this = this;
        Int32 idx1 = @this.GetRowCount() - 1;
        Int32 idx2 = @this.GetRowLength(idx1) - 1;
        @this.LocateEntry(idx1, idx2, out Int32 pCount, out Int32 bSize);
        return pCount + bSize;
    }

    /// <summary>
    /// Reads the tag first, then the entries row by row in the constructor's shapes. A negative
    /// value throws CorruptDataException, and entries read before it remain stored.
    /// </summary>
    public void Deserialize(
        System.IO.BinaryReader binReaderFromFile)
    {
        var @this = this;
        @this.SetTag(binReaderFromFile.ReadInt32());

        foreach (var rootInfo in @this.rows)
        {
            for (Int32 j = 0; j < rootInfo.Length; j++)
            {
                Int32 val = binReaderFromFile.ReadInt32();
                if (val < 0) throw new CorruptDataException();
                rootInfo[j] = val;
            }
        }
    }

    /// <summary>
    /// Writes the tag and then every entry in row order, matching the layout that Deserialize
    /// reads.
    /// </summary>
    public void Serialize(
        System.IO.BinaryWriter writer)
    {
        var @this = this;
        writer.Write(@this.GetTag());
        foreach (var rowValues in @this.rows)
        {
            foreach (Int32 val in rowValues)
            {
                writer.Write(val);
            }
        }
    }

    public override bool Equals(object other)
    {
        SkeletonIndexTable o = other as SkeletonIndexTable;
        if (o == null) return false;

        // Equal byte offsets are compared as well as row counts, and row lengths are checked
        // row by row below. Rows of different lengths make the tables unequal.
        if (this.GetTag() != o.GetTag() || this.GetByteOffset() != o.GetByteOffset() ||
            this.rows.Length != o.rows.Length)
        {
            return false;
        }
        for (var fistLine = 0; fistLine < this.rows.Length; fistLine++)
        {
            if (this.rows[fistLine].Length != o.rows[fistLine].Length) return false;
            for (Int32 secondLine = 0; secondLine < this.rows[fistLine].Length; secondLine++)
            {
                if (this.rows[fistLine][secondLine] != o.rows[fistLine][secondLine])
                {
                    return false;
                }
            }
        }
        return true;
    }
    /// <summary>
    /// The hash uses only the tag and the byte offset. Tables that Equals treats as equal share
    /// both values, so the hash stays consistent with it.
    /// </summary>
    public override Int32 GetHashCode()
    {
        var @this = this;
        var r1 = @this.GetTag();
        var r2 = r1 ^ @this.GetByteOffset();

        return r2;
    }
}
/// <summary>
/// LayeredCodec rebuilds a frame decoder from a stored header record and its statistics bytes. The
/// header key selects the transform, and the header data supplies the frame descriptor.
/// </summary>
internal sealed class LayeredCodec : IRawFrame, ICodec
{
    private readonly FrameDescriptor descriptor;
    private readonly Statistics statistics;
    private readonly ICodecTransform transform;

    public readonly ellaZa.Codecs.CodecTypeId CodecType;

    public LayeredCodec(IKeyedItem header, IByteSource statisticsSource)
    {
        this.descriptor = new FrameDescriptor();
        this.descriptor.SetData(header.GetBytes());
        this.statistics = new Statistics();
        // Statistics are deserialized only when bytes are present; otherwise they keep their
        // freshly constructed state.
        if (statisticsSource.GetBytes() != null && statisticsSource.GetBytes().Length != 0)
        {
            this.statistics.Deserialize(statisticsSource.GetBytes());
        }
        this.CodecType = (ellaZa.Codecs.CodecTypeId)header.GetKey();
        ellaZa.Codecs.CodecTypeId codecId = this.CodecType;
        // The LZ4 type uses Lz4Codec and the LZF type uses WordBuffer. Any other type id,
        // including unknown ones, falls back to a plain copy.
        switch (codecId)
        {
            case ellaZa.Codecs.CodecTypeId.BitmapSubtractedBackgroundLz4:
                this.transform = new Lz4Codec();
                break;
            case ellaZa.Codecs.CodecTypeId.BitmapSubtractedBackgroundLzf:
                this.transform = new WordBuffer();
                break;
            default:
                this.transform = new BlockCopier();
                break;
        }
        // Whichever transform is chosen is wrapped with the descriptor's stride, so Convert always
        // goes through the padding layer.
        this.transform = new PaddedTransform(this.transform, this.descriptor.GetStride());
    }

    public IPixelFormatMetadata GetDescriptor()
    {
        LayeredCodec @this = this;
        return @this.descriptor;
    }

    IFrameMetadata IRawFrame.GetMetadata()
    {
        var r = this.GetDescriptor();
        return r;
    }

    public IStatisticsSource GetStatistics()
    {
        LayeredCodec @this = this;
        return @this.statistics;
    }

    /// <summary>
    /// Decodes length bytes starting at offset and returns the count reported by the transform. The
    /// whole output array is offered as the destination.
    /// </summary>
    public int Convert(Byte[] input, Int32 offset, Int32 length, Byte[] output)
    {
        var @this = this;
        var r = @this.transform.Decode(input, offset, length, output, output.Length);
        return r;
    }

    public bool IsCompressed()
    {
        LayeredCodec @this = this;
        return @this.CodecType == ellaZa.Codecs.CodecTypeId.BitmapSubtractedBackgroundLzf
            || @this.CodecType == ellaZa.Codecs.CodecTypeId.BitmapSubtractedBackgroundLz4;
    }

    public cytaRia.Imaging.BitmapFormat GetBitmapFormat()
    {
        LayeredCodec @this = this;
        var tmp = @this.descriptor.GetBitmapFormat();
        return tmp;
    }

    public ByteArrayPair GetByteArrays()
    {
        LayeredCodec @this = this;
        var tmp = @this.descriptor.GetByteArrays();
        return tmp;
    }

    /// <summary>
    /// Returns the descriptor's width; GetBitDepth below returns its stride, and GetRowCount
    /// returns its height.
    /// </summary>
    public System.Int32 GetStrideBytes()
    {
        LayeredCodec @this = this;
        var tmp = @this.descriptor.GetWidth();
        return tmp;
    }

    public System.Int32 GetRowCount()
    {
        LayeredCodec @this = this;
        var tmp = @this.descriptor.GetHeight();
        return tmp;
    }

    public System.Int32 GetBitDepth()
    {
        LayeredCodec @this = this;
        var tmp = @this.descriptor.GetStride();
        return tmp;
    }
}
/// <summary>
/// Lz4Codec creates one LZ4Sharp compressor and one decompressor per instance and reuses them for
/// every call.
/// </summary>
internal sealed class Lz4Codec : ICodecTransform
{
    private readonly LZ4Sharp.ILZ4Compressor compressor;
    private readonly LZ4Sharp.ILZ4Decompressor decompressor;

    public Lz4Codec()
    {
        compressor = LZ4Sharp.LZ4CompressorFactory.CreateNew();
        decompressor = LZ4Sharp.LZ4DecompressorFactory.CreateNew();
    }

    /// <summary>
    /// Compressed bytes are written from offset 0 of the destination, and the method returns the
    /// compressed length.
    /// </summary>
    public int Encode(Byte[] source, Int32 sourceOffset, Int32 sourceLength, Byte[] destination, Int32 destinationLength)
    {
        var @this = this;
        var r = @this.compressor.Compress(source, sourceOffset, sourceLength, destination, 0);
        return r;
    }

    /// <summary>
    /// Decompressed bytes are written from offset 0 of the destination, with sourceLength passed as
    /// the final argument to Decompress.
    /// </summary>
    public int Decode(Byte[] source, Int32 sourceOffset, Int32 sourceLength, Byte[] destination, Int32 destinationLength)
    {
        var @this = this;
        var r = @this.decompressor.Decompress(source, sourceOffset, destination, 0, sourceLength);
        return r;
    }

    /// <summary>
    /// Gives the worst-case compressed size for an input, which callers can use to size the output
    /// buffer before calling Encode.
    /// </summary>
    public Int32 GetMaxCompressedLength(Int32 inputLength)
    {
        Lz4Codec @this = this;
        var r = @this.compressor.CalculateMaxCompressedLength(inputLength);
        return r;
    }
}
