using System;

namespace cymeRo.Base.Statistics
{
	/// <summary>
	/// Provides statistical infromation about current video source operation.
	/// </summary>
	public interface IVideoSourceStatistics
	{
		/// <summary>
		/// Current frames per second.
		/// </summary>
		float CurrentFramesPerSecond { get; }

		/// <summary>
		/// Current frame gaps per second.
		/// </summary>
		float CurrentFrameGapsPerSecond { get; }

		/// <summary>
		/// Current bad frames per second.
		/// </summary>
		float CurrentBadFramesPerSecond { get; }

		/// <summary>
		/// Current background area.
		/// </summary>
		float? CurrentBackgroundArea { get; }

		/// <summary>
		/// Current background threshold.
		/// </summary>
		double LowBackgroundThreshold { get; }

		/// <summary>
		/// The total number of frames that were considered bad.
		/// </summary>
		int TotalBadFrames { get; }

		/// <summary>
		/// The total number of frame gaps (i.e. frames that were not supplied by the video source at all).
		/// </summary>
		int TotalFrameGaps { get; }

		/// <summary>
		/// The duration of the video streaming.
		/// </summary>
		TimeSpan Lifetime { get; }
	}
}
