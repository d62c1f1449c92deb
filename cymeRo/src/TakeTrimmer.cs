/*
 * Re-indexes the takes in a serialized skeleton take set to a main timeline. Each public entry
 * builds a main-to-source frame map, which returns -1 outside the timeline, from a range, a lookup
 * list or a caller's function. Trim then deserializes the ByteBlock, remaps each take and writes
 * the result back. Takes that span too few main frames are dropped, T-poses move to their new
 * indices, and actor heights are copied unchanged.
 */
using cymeRo;
using zalleLixSkeletonModels;
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class TakeTrimmer : IFrameMapper
{
	public void DrawFrame(ByteBlock optimizedTake, int startFrame, int endFrame)
	{
		// With startFrame 100 and endFrame 150, the timeline has 50 frames: main frame 0 maps to
		// source 100 and frame 49 maps to source 149.
		this.Trim(optimizedTake, (int i) => TakeTrimmer.MapFrame(i, startFrame, endFrame), endFrame - startFrame);
	}

	private static int MapFrame(int mainI, int begin, int end)
	{
		bool isBeforeRange = mainI < 0;
		int result;
		if (isBeforeRange)
		{
			result = -1;
		}
		else
		{
			bool isAfterRange = mainI >= end - begin;
			if (isAfterRange)
			{
				result = -1;
			}
			else
			{
				result = begin + mainI;
			}
		}
		return result;
	}

	public void Apply(ByteBlock optimizedTake, IReadOnlyList<int> translationData)
	{
		// A null list gives a length of zero, so every take is dropped. Otherwise main frame i
		// maps to translationData[i].
		this.Trim(optimizedTake, (int i) => TakeTrimmer.MapFrame(i, translationData), (translationData != null) ? translationData.Count : 0);
	}

	private static int MapFrame(int sourceFrameIndex, IReadOnlyList<int> translationData)
	{
		bool isOutOfRange = translationData == null || translationData.Count <= sourceFrameIndex || sourceFrameIndex < 0;
		int result;
		if (isOutOfRange)
		{
			result = -1;
		}
		else
		{
			result = translationData[sourceFrameIndex];
		}
		return result;
	}

	public void Apply(ByteBlock optimizedTake, Func<int, int> mainToSource, int mainTakeLength)
	{
		this.Trim(optimizedTake, (int i) => (i < 0 || i >= mainTakeLength) ? -1 : mainToSource.Invoke(i), mainTakeLength);
	}

	private void Trim(ByteBlock optimizedTake, Func<int, int> mainToSource, int mainTakeLength)
	{
		// Null or empty data is left as it is.
		bool isEmpty = optimizedTake.GetRawData() == null || optimizedTake.GetRawData().Length == 0;
		if (!isEmpty)
		{
			SkeletonDataSet serializableTake = new SkeletonDataSet();
			serializableTake.Deserialize(optimizedTake.GetRawData());
			optimizedTake.SetData(this.Trim(serializableTake, mainToSource, mainTakeLength).Serialize());
		}
	}

	private SkeletonDataSet Trim(SkeletonDataSet serializableTake, Func<int, int> mainToSource, int mainTakeLength)
	{
		List<TakeData> takes = new List<TakeData>(serializableTake.GetTakes());
		// Iterates backwards so that RemoveAt does not shift takes that have not been visited yet.
		for (int i = takes.Count - 1; i >= 0; i--)
		{
			int firstFrame = -1;
			int lastFrame = -1;
			// firstFrame and lastFrame end as the lowest and highest main indices whose source
			// frame lies in this take.
			for (int j = 0; j < mainTakeLength; j++)
			{
				int sourceFrame = mainToSource.Invoke(j);
				bool isInTake = sourceFrame >= 0 && takes[i].IsFrameIn(sourceFrame);
				if (isInTake)
				{
					bool isEarlier = firstFrame < 0 || j < firstFrame;
					if (isEarlier)
					{
						firstFrame = j;
					}
					bool isLater = lastFrame < 0 || j > lastFrame;
					if (isLater)
					{
						lastFrame = j;
					}
				}
			}
			// Hits at main frames 5 and 14 differ by 9, so the take is dropped. Hits at 5 and 15
			// are kept.
			bool isTooShort = firstFrame < 0 || lastFrame < 0 || lastFrame - firstFrame < 10;
			if (isTooShort)
			{
				takes.RemoveAt(i);
			}
			else
			{
				// Makes lastFrame exclusive, so the new take covers everything up to and including
				// the old lastFrame.
				lastFrame++;
				TakeData takeData = new TakeData(firstFrame, lastFrame);
				for (int k = firstFrame; k < lastFrame; k++)
				{
					int sourceFrame = mainToSource.Invoke(k);
					// Takes the first T-pose recorded at this source frame and re-adds it at the
					// main index k.
					ActorTPoseData actorTPoseData = (sourceFrame >= 0) ? takes[i].TPoses.FirstOrDefault((ActorTPoseData x) => x.FrameIndex == sourceFrame) : null;
					bool hasTPose = actorTPoseData != null;
					if (hasTPose)
					{
						takeData.AddTPose(new ActorTPoseData(actorTPoseData.TrackingId, actorTPoseData.IsTPoseCandidate, actorTPoseData.TPoseMismatch, k));
					}
				}
				takes[i] = takeData;
			}
		}
		SkeletonDataSet serializableTake2 = new SkeletonDataSet();
		serializableTake2.AddActorHeights(serializableTake.GetActorHeights());
		serializableTake2.AddTakes(takes);
		return serializableTake2;
	}
}
