using System;
using System.Collections.Generic;

namespace cymeRo.Base.SoundSource
{
	/// <summary>
	/// Represents a sound source.
	/// </summary>
	public interface ISoundSource : ISourceBase
	{
		/// <summary>
		/// Enumerates the supported sound modes.
		/// </summary>
		IEnumerable<SoundMode> SupportedModes { get; }

		/// <summary>
		/// The default sound mode.
		/// </summary>
		SoundMode DefaultMode { get; }

		/// <summary>
		/// Gets or sets the mode in which the sound source works.
		/// </summary>
		SoundMode CurrentMode { get; set; }

		/// <summary>
		/// Sound data arrive through SoundDataReady while Status is Streaming.
		/// </summary>
		bool StartStreaming();
		void StopStreaming();

		/// <summary>
		/// On an error, Status becomes Error and ErrorMessage holds the reason.
		/// </summary>
		event EventHandler<SoundDataReadyArgs> SoundDataReady;

		/// <summary>
		/// The current status of the sensor.
		/// </summary>
		SoundSourceStatus Status { get; }

		/// <summary>
		/// If <see cref="Status"/> is <see cref="SoundSourceStatus.Error"/>, this field stores the error message.
		/// Otherwise it is null.
		/// </summary>
		string ErrorMessage { get; }

		/// <summary>
		/// Raised when the <see cref="Status"/> is changed.
		/// </summary>
		event EventHandler StatusChanged;
	}
}
