/*
 * Extension helpers for frames and sessions: picking a frame's preferred segment (RGB first, then
 * Depth), counting that segment's items, testing a byte pair for near-constant values, and
 * building a per-frame, per-channel timestamp table. BuildTimeTable reads timestamps from the
 * session's reader for each frame reported ready. It then back-fills leading gaps by stepping back
 * one frame period at a time from the first known timestamp.
 */
using System;
using System.Linq;
using cytaRia;

internal static class ChunkExtensions
{
	/// <summary>
	/// Returns the color sensor or, in case none exists, the depth sensor. If no sensor is returned, -1 is returned.
	/// </summary>
	public static int FindPreferredIndex(this IVideoFrame src)
	{
		int best = src.FindChunkIndex(TrackKind.RGB);
		if (best >= 0)
			return best;
		int alternate = src.FindChunkIndex(TrackKind.Depth);
		if (alternate >= 0)
			return alternate;
		return -1;
	}

	public static int FindChunkIndex(this IVideoFrame src, TrackKind type)
	{
		// Returns the first matching index, so when several segments share a kind, the later ones
		// are never found.
		for (var i = 0; i < src.GetSegments().Count; i++)
		{
			if (src.GetSegments()[i].GetFormat() == type)
				return i;
		}
		return -1;
	}

	public static int CountPreferredChildren(this IVideoFrame src)
	{
		var sensorIndex = src.FindPreferredIndex();
		if (sensorIndex < 0)
			return 0;
		return src.GetSegments()[sensorIndex].GetItems().Count;
	}

	public static bool IsNearConstant(this ByteArrayPair src)
	{
		if (src.IsEmpty())
			return true;
		var first = src.Second.First();
		// Every byte of both arrays must lie within 2 of the first byte of Second; for example, a
		// first byte of 100 allows only 98 through 102.
		return src.Second.All(b => Math.Abs(b - first) <= 2) && src.First.All(b => Math.Abs(b - first) <= 2);
	}

	public static TimeSpan?[,] BuildTimeTable(this IFrameSession src, Func<int, bool> progressAction)
	{
		if (src == null)
			return null;

		var sensorIndex = src.GetVideoFrame().FindPreferredIndex();
		var channelCount = src.GetVideoFrame().CountPreferredChildren();
		if (sensorIndex < 0 || channelCount == 0)
			return new TimeSpan?[0, 0];

		// The value captured here is passed back to IsFrameReady in the finally block, which runs
		// on every exit, including cancellation and exceptions.
		var oldIndex = src.GetReader().GetLength();
		try
		{
			var time = new TimeSpan?[src.GetFrameCount(), channelCount];
			for (var i = 0; i < src.GetFrameCount(); i++)
			{
				if (src.IsFrameReady(i))
					for (var channel = 0; channel < channelCount; channel++)
						time[i, channel] = src.GetReader().GetTimestamp(sensorIndex, channel);
				// A progress callback that returns false cancels the scan, and the whole result
				// becomes null.
				if (progressAction != null && !progressAction(i))
					return null;
			}

			if (src.GetFrameCount() <= 1)
				return time;
			for (var channel = 0; channel < channelCount; channel++)
			{
				// Only channels whose first frame lacks a timestamp while the last frame has one
				// are back-filled; all other gaps stay null.
				if (time[0, channel] != null || time[src.GetFrameCount() - 1, channel] == null)
					continue;
				var lastIndex = 0;
				// This loop always stops, because the check above guarantees that the last entry
				// is non-null.
				while (time[lastIndex, channel] == null)
					++lastIndex;
				var lastKnown = time[lastIndex, channel].Value;
				var perSecond = src.GetVideoFrame().GetFramesPerSecond();
				// A rate at or near zero leaves the gaps null. Example: lastIndex 3 at 30 fps with
				// a known time of 10 s fills frame 0 with 9.9 s and frame 1 with about 9.933 s.
				if (perSecond > double.Epsilon)
					for (var i = 0; i < lastIndex; i++)
						time[i, channel] = lastKnown - TimeSpanHelper.FromSecondsPrecise((lastIndex - i) / perSecond);
			}
			return time;
		}
		finally
		{
			src.IsFrameReady(oldIndex);
		}
	}
}
