/*
 * Defines what a video playback view model exposes: position as a numeric track value and a
 * maximum, plus frame and time readouts as strings, sound state and playback actions. Each
 * movement action is offered both as a bindable command and as a direct method, and SelectFrame
 * jumps straight to a frame index.
 */
using System.Windows.Input;

namespace cymeRo.Player.ViewModel
{
	interface IPlaybackController
	{
		bool IsVideoOpen { get; }

		bool HideBackground { get; set; }
		bool CanDropFrames { get; set; }

		double TimeTrackValue { get; set; }
		double TimeTrackMaximum { get; }

		/// <summary>
		/// These readouts are preformatted text for display, kept separate from the numeric
		/// TimeTrackValue.
		/// </summary>
		string FrameIndex { get; }
		string FrameCount { get; }
		string TimePosition { get; }
		string TimeDuration { get; }

		#region Sound

		bool IsPlayingForward { get; }
		bool IsPlayingBackward { get; }
		bool IsSoundAvailable { get; }
		bool MuteSound { get; set; }
		double SoundVolume { get; set; }

		#endregion Sound

		#region Commands

		ICommand PlayForwardCommand { get; }
		ICommand PlayBackwardCommand { get; }
		ICommand FrameForwardCommand { get; }
		ICommand FrameBackwardCommand { get; }
		void PlayForward();
		void PlayBackward();
		void Pause();
		void FrameForward();
		void FrameBackward();
		void SelectFrame(int frameIndex);

		#endregion Commands
	}
}
