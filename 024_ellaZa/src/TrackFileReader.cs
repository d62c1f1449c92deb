/*
 * Opens a recording archive from a stream and exposes its channels, the items in each channel, and
 * camera streams that render those items as bitmaps. The constructor finds the position of the
 * first color channel and the first depth channel, or -1 when one is absent. CreateRecord and
 * GetBitmap both go through FindStream, which builds a camera stream for a channel and item on
 * first request and caches it in streams for later calls. Disposing the reader disposes the
 * archive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

internal sealed class TrackFileReader : IDisposable
{
	private readonly ArchiveReader archive;
	private readonly IConverterFactory converterFactory;
	private readonly CodecRegistry codecRegistry;
	private int primaryIndex;
	private int secondaryIndex;
	private readonly IList<CameraStream> streams = new List<CameraStream>();

	public TrackFileReader(Stream stream)
	{
		converterFactory = new BitmapConverterFactory();
		codecRegistry = new CodecRegistry(converterFactory);
		archive = new ArchiveReader(stream, false);
		primaryIndex = FindTrack(archive.GetVideoFrame(), TrackKind.Color);
		secondaryIndex = FindTrack(archive.GetVideoFrame(), TrackKind.Depth);
	}

	public void Dispose()
	{
		archive.Dispose();
	}

	private static int FindTrack(IVideoFrame video, TrackKind kind)
	{
		// Pairs each segment with its position and takes the first whose format matches. With
		// segments [Depth, Color], kind Color yields 1.
		Pair4<IFrameContainer, int> match = video.GetSegments()
			.Select((item, index) => new Pair4<IFrameContainer, int>(item, index))
			.FirstOrDefault(pair => pair.First().GetFormat() == kind);
		if (match != null)
		{
			return match.Second();
		}
		return -1;
	}

	public int RecordCount()
	{
		return archive.GetFrameCount();
	}

	public bool Contains(int frame)
	{
		return archive.IsFrameReady(frame);
	}

	public int TrackCount()
	{
		return archive.GetReader().GetLength();
	}

	public int PrimaryIndex()
	{
		return primaryIndex;
	}

	public int SecondaryIndex()
	{
		return secondaryIndex;
	}

	public IFrameContainer GetChannel(int index)
	{
		// ElementAtOrDefault returns null for an out-of-range index, including the -1 stored when
		// a track kind is missing.
		return archive.GetVideoFrame().GetSegments().ElementAtOrDefault(index);
	}

	public ISkeletonGroup GetTrack(int index)
	{
		return archive.GetSkeletonFrames().GetGroups().ElementAtOrDefault(index);
	}

	public bool IsValid(short codec)
	{
		return codecRegistry.IsSupported(codec);
	}

	public RectBounds CreateRecord(int channel, int item)
	{
		CameraStream stream = FindStream(channel, item);
		if (stream == null)
		{
			return null;
		}
		return new RectBounds(channel, item, stream.SourceWidth(), stream.SourceHeight());
	}

	public IEnumerable<RectBounds> EnumerateRecords()
	{
		IFrameContainer secondary = GetChannel(SecondaryIndex());
		IFrameContainer primary = GetChannel(PrimaryIndex());
		if (secondary != null)
		{
			int count = secondary.GetItems().Count();
			for (int i = 0; i < count; i++)
			{
				// Records alternate depth and then color for each item index, with the count taken
				// from the depth channel. Three depth items give depth 0, color 0, depth 1, color
				// 1, depth 2, color 2. An entry may be null when no stream can be built for it.
				yield return CreateRecord(SecondaryIndex(), i);
				if (primary != null)
				{
					yield return CreateRecord(PrimaryIndex(), i);
				}
			}
		}
		else if (primary != null)
		{
			int count = primary.GetItems().Count();
			for (int i = 0; i < count; i++)
			{
				yield return CreateRecord(PrimaryIndex(), i);
			}
		}
	}

	public Bitmap GetBitmap(int channel, int item)
	{
		IFrameReader reader = archive.GetReader();
		if (!reader.IsValid())
		{
			return null;
		}
		int position;
		int length;
		reader.Locate(channel, item, out position, out length);
		CameraStream stream = FindStream(channel, item);
		if (stream == null)
		{
			return null;
		}
		BitmapRenderer renderer = new BitmapRenderer();
		stream.SetCurrentFrame(renderer);
		stream.SetReader(reader);
		return renderer.GetBitmap();
	}

	private CameraStream FindStream(int channel, int item)
	{
		// Cached streams are matched by GetWidth() against the channel and GetIndex() against the
		// item.
		CameraStream stream = streams.FirstOrDefault(s => s.GetWidth() == channel && s.GetIndex() == item);
		if (stream != null)
		{
			return stream;
		}
		IFrameContainer container = GetChannel(channel);
		ISkeletonGroup group = GetTrack(channel);
		if (container != null && group != null)
		{
			IKeyedItem key = container.GetItems().ElementAtOrDefault(item);
			IByteSource source = group.GetMembers().ElementAtOrDefault(item);
			if (key != null && source != null)
			{
				// Only a successfully created CameraStream is cached. A failed lookup returns null
				// and is attempted again on the next call.
				stream = codecRegistry.Create(channel, item, key, source, true) as CameraStream;
				if (stream != null)
				{
					streams.Add(stream);
					return stream;
				}
			}
		}
		return null;
	}
}
