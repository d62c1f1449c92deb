/*
 * Turns a slave's recording statistics into data-contract members that can travel between
 * machines, and rebuilds them on the receiving side. Every per-item statistic is copied into
 * VideoRecordItemStatistics, a concrete class holding fixed values. The model names are copied
 * into an array, and the two sync deltas are kept as they are. Each read of Statistics builds a
 * fresh VideoRecordStatistics from the stored members. A null collection stays null all the way
 * through.
 */
using System;
using System.Linq;
using cymeRo.Base;
using cymeRo.Base.Statistics;
using cymeRo.Rendering;
using cytaRia;
using System.Runtime.Serialization;
using System.ServiceModel;
using zalleLixMath;


namespace cymeRo.Communication.Distributed.MainOperations
{
	/// <summary>
	/// Carries a recording result between machines; statistics are copied into serializable arrays
	/// and items. The recorder's errors are ApplicationExceptions, which the serializer must know to
	/// send in the Exception member.
	/// </summary>
	[DataContract]
	[KnownType(typeof(ApplicationException))]
	internal sealed class SlaveRecordingResult
	{
		/// <summary>
		/// slaveStatistics is dereferenced and must not be null. slaveError may be null, and is
		/// then sent as no error. Each statistics member is checked for null separately.
		/// </summary>
		public SlaveRecordingResult(string slaveVideoFullPathName,VideoRecordStatistics slaveStatistics,Exception slaveError)
		{
			this.videoFullPathName=slaveVideoFullPathName;
			this.error=slaveError;
			// The source is known only through its interface. Copying it into this data-contract
			// class gives the serializer a concrete type whose fields it knows.
			this.globalStatistics=slaveStatistics.GlobalStatistics == null ? null : new VideoRecordItemStatistics(slaveStatistics.GlobalStatistics);
			this.modelNames=slaveStatistics.ModelNames==null ? null : slaveStatistics.ModelNames.ToArray();
			// ToArray runs the Select immediately, so the copy is taken now and not when the
			// result is serialized.
			this.primaryStatistics=slaveStatistics.PrimaryStatistics==null ? null : slaveStatistics.PrimaryStatistics.Select(a => new VideoRecordItemStatistics(a)).ToArray();
			this.secondaryStatistics=slaveStatistics.SecondaryStatistics==null ? null : slaveStatistics.SecondaryStatistics.Select(a => new VideoRecordItemStatistics(a)).ToArray();
			this.primarySyncDelta=slaveStatistics.PrimarySyncDelta;
			this.secondarySyncDelta=slaveStatistics.SecondarySyncDelta;
		}
		[DataMember] private readonly string videoFullPathName;
		[DataMember] private readonly Exception error;
		[DataMember] private readonly VideoRecordItemStatistics globalStatistics;
		[DataMember] private readonly string[] modelNames;
		[DataMember] private readonly VideoRecordItemStatistics[] primaryStatistics;
		[DataMember] private readonly VideoRecordItemStatistics[] secondaryStatistics;
		[DataMember] private readonly StatisticalValue primarySyncDelta;
		[DataMember] private readonly StatisticalValue secondarySyncDelta;

		public string VideoFullPathName { get { return videoFullPathName; } }
		public Exception Error { get { return error; } }

		/// <summary>
		/// The stored arrays are assigned and not copied, so every object returned here shares them
		/// with this result.
		/// </summary>
		public VideoRecordStatistics Statistics
		{
			get
			{
				return new VideoRecordStatistics {
					GlobalStatistics = globalStatistics,
					ModelNames = modelNames,
					PrimaryStatistics = primaryStatistics,
					SecondaryStatistics = secondaryStatistics,
					PrimarySyncDelta = primarySyncDelta,
					SecondarySyncDelta = secondarySyncDelta,
				};
			}
		}
	}

	/// <summary>
	/// A snapshot of one item's frame counters and rates: counts of bad frames and frame gaps, the
	/// longest run of each, and per-second statistics.
	/// </summary>
	[DataContract]
	internal sealed class VideoRecordItemStatistics:IVideoRecordItemStatistics
	{
		/// <summary>
		/// src must not be null. Its values are read once, so later changes to its integer counters
		/// are not seen here.
		/// </summary>
		public VideoRecordItemStatistics(IVideoRecordItemStatistics src)
		{
			this.totalBadFrames=src.TotalBadFrames;
			this.totalFrameGaps=src.TotalFrameGaps;
			this.longestBadFramesSegment=src.LongestBadFramesSegment;
			this.longestFrameGap=src.LongestFrameGap;
			this.framesPerSecond=src.FramesPerSecond;
			this.badFramesPerSecond=src.BadFramesPerSecond;
			this.frameGapsPerSecond=src.FrameGapsPerSecond;
		}

		[DataMember] private readonly int totalBadFrames;
		[DataMember] private readonly int totalFrameGaps;
		[DataMember] private readonly int longestBadFramesSegment;
		[DataMember] private readonly int longestFrameGap;
		[DataMember] private readonly StatisticalValue framesPerSecond;
		[DataMember] private readonly StatisticalValue badFramesPerSecond;
		[DataMember] private readonly StatisticalValue frameGapsPerSecond;

		public int TotalBadFrames { get { return totalBadFrames; } }
		public int TotalFrameGaps { get { return totalFrameGaps; } }
		public int LongestBadFramesSegment { get { return longestBadFramesSegment; } }
		public int LongestFrameGap { get { return longestFrameGap; } }
		public StatisticalValue FramesPerSecond { get { return framesPerSecond; } }
		public StatisticalValue BadFramesPerSecond { get { return badFramesPerSecond; } }
		public StatisticalValue FrameGapsPerSecond { get { return frameGapsPerSecond; } }
	}
}
