/*
 * Copies the per-recording frame statistics from any IVideoRecordItemStatistics implementation
 * into a type whose fields are marked for DataContract serialization. The constructor reads each
 * interface property once into a readonly field. Each getter returns its field unchanged, so the
 * values fixed at construction are what gets serialized and read back.
 */
using System.Runtime.Serialization;
using zalleLixMath;

using cymeRo.Base.Statistics;

namespace cymeRo.Communication.MainOperations
{
	[DataContract]
	internal sealed class VideoRecordItemStatistics : IVideoRecordItemStatistics
	{
		/// <summary>
		/// DataContractSerializer fills these private readonly fields directly when deserializing,
		/// without running the constructor, so they need no setters.
		/// </summary>
		[DataMember]
		private readonly int totalBadFrames;
		[DataMember]
		private readonly int totalFrameGaps;
		[DataMember]
		private readonly int longestBadFramesSegment;
		[DataMember]
		private readonly int longestFrameGap;
		[DataMember]
		private readonly StatisticalValue framesPerSecond;
		[DataMember]
		private readonly StatisticalValue badFramesPerSecond;
		[DataMember]
		private readonly StatisticalValue frameGapsPerSecond;

		public VideoRecordItemStatistics(IVideoRecordItemStatistics src)
		{
			totalBadFrames = src.TotalBadFrames;
			totalFrameGaps = src.TotalFrameGaps;
			longestBadFramesSegment = src.LongestBadFramesSegment;
			longestFrameGap = src.LongestFrameGap;
			framesPerSecond = src.FramesPerSecond;
			badFramesPerSecond = src.BadFramesPerSecond;
			frameGapsPerSecond = src.FrameGapsPerSecond;
		}

		public int TotalBadFrames { get { return totalBadFrames; } }
		public int TotalFrameGaps { get { return totalFrameGaps; } }
		public int LongestBadFramesSegment { get { return longestBadFramesSegment; } }
		public int LongestFrameGap { get { return longestFrameGap; } }
		public StatisticalValue FramesPerSecond { get { return framesPerSecond; } }
		public StatisticalValue BadFramesPerSecond { get { return badFramesPerSecond; } }
		public StatisticalValue FrameGapsPerSecond { get { return frameGapsPerSecond; } }
	}
}
