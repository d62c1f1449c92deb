using zalleLixMath;

namespace cymeRo.Base.Statistics
{
	/// <summary>
	/// Represents aggregated statistics for a whole video stream.
	/// </summary>
	public interface IVideoRecordItemStatistics
	{
		/// <summary>
		/// Total number of corrupted frames.
		/// </summary>
		int TotalBadFrames { get; }

		/// <summary>
		/// Total number of frame gaps (sequences of one or more subsequent missing frames).
		/// </summary>
		int TotalFrameGaps { get; }

		/// <summary>
		/// Length of the longest sequence of subsequent corrupted frames.
		/// </summary>
		int LongestBadFramesSegment { get; }

		/// <summary>
		/// Length of the longest sequence of subsequent missing frames.
		/// </summary>
		int LongestFrameGap { get; }

		/// <summary>
		/// Statistics for frames-per-second stream speed.
		/// </summary>
		StatisticalValue FramesPerSecond { get; }

		/// <summary>
		/// Statistics for corrupted-frames-per-second speed.
		/// </summary>
		StatisticalValue BadFramesPerSecond { get; }

		/// <summary>
		/// Statistics for frame-gaps-per-second speed.
		/// </summary>
		StatisticalValue FrameGapsPerSecond { get; }
	}
}
