/*
 * Exposes a FramePlayer to bound views as playback properties and commands. Setting Player moves
 * event subscriptions from the old player to the new one and raises change notifications for every
 * derived property, so views recompute everything at once. Frame and state events from the player
 * go through the SynchronizationContext captured at construction, then re-announce the affected
 * properties and re-query the frame-step commands. The play commands toggle between playing and
 * stopping, while public methods such as PlayForward, FrameForward or GoToFrame throw when no
 * video is open or the request is out of range.
 */
using System;
using System.Threading;
using System.Windows.Input;
using zensaNix;

namespace cymeRo.ViewModel
{
	class PlaybackController : ViewModelBase, IPlaybackController
	{
		/// <summary>
		/// Captured in the constructor from the creating thread; it may be null if that thread has
		/// no context, and it is passed to PostOrCall for every player event.
		/// </summary>
		private readonly SynchronizationContext sync;
		private FramePlayer player;

		private readonly DelegateCommand playForwardCommand;
		private readonly DelegateCommand playBackwardCommand;
		private readonly DelegateCommand frameForwardCommand;
		private readonly DelegateCommand frameBackwardCommand;

		public PlaybackController()
		{
			// Play commands are enabled whenever a player is set; frame-step commands also require
			// the Stopped state and a frame to step to, via CanFrameForward and CanFrameBackward.
			this.playForwardCommand = new DelegateCommand(
				delegate { this.PlayForwardOrPause(); },
				() => this.IsVideoOpen
			);

			this.playBackwardCommand = new DelegateCommand(
				delegate { this.PlayBackwardOrPause(); },
				() => this.IsVideoOpen
			);

			this.frameForwardCommand = new DelegateCommand(
				delegate { this.FrameForward(); },
				this.CanFrameForward
			);

			this.frameBackwardCommand = new DelegateCommand(
				delegate { this.FrameBackward(); },
				this.CanFrameBackward
			);

			this.sync = SynchronizationContext.Current;
		}

		public FramePlayer Player
		{
			get
			{
				return this.player;
			}
			set
			{
				// The old value is kept before SetPropertyValue overwrites the field so its
				// handlers can be removed; nothing else runs unless SetPropertyValue reports a
				// change.
				FramePlayer oldValue = this.player;

				if (this.SetPropertyValue(value, ref this.player, "Player"))
				{
					if (oldValue != null)
					{
						this.UnsubscribeFromPlayerEvents(oldValue);
					}

					if (value != null)
					{
						this.SubscribeToPlayerEvents(value);
					}

					this.OnPlayerChanged();
				}
			}
		}

		public bool IsVideoOpen
		{
			get
			{
				return this.Player != null;
			}
		}

		public bool HideBackground
		{
			get
			{
				if (this.Player == null) { return false; }
				return this.Player.HideBackground;
			}
			set
			{
				if (this.Player != null)
				{
					this.Player.HideBackground = value;

					// The notification is raised only when a player exists; with no player the
					// assigned value is dropped silently.
					this.OnPropertyChanged("HideBackground");
				}
			}
		}

		public bool CanDropFrames
		{
			get
			{
				if (this.Player == null) { return false; }
				return this.Player.CanDropFrames;
			}
			set
			{
				if (this.Player != null)
				{
					this.Player.CanDropFrames = value;

					this.OnPropertyChanged("CanDropFrames");
				}
			}
		}

		public double TimeTrackMaximum
		{
			get
			{
				if (this.Player == null) { return 0; }
				// Last valid frame index; e.g. 100 frames give a maximum of 99, and no player
				// gives 0.
				return this.Player.FrameCount - 1;
			}
		}

		public double TimeTrackValue
		{
			get
			{
				if (this.Player == null) { return 0; }
				return this.Player.FrameIndex;
			}
			set
			{
				this.SetTimeTrackValue(value);
			}
		}

		public string FrameIndex
		{
			get
			{
				if (this.Player != null)
				{
					// Pads the 1-based index to the width of the frame count: for 250 frames,
					// Log10 gives about 2.4, plus 1 floors to 3, so index 4 shows as "005".
					int digits = (int)Math.Floor(Math.Log10(this.Player.FrameCount) + 1);
					return (this.Player.FrameIndex + 1).ToString("D" + digits);
				}
				else
				{
					return string.Empty;
				}
			}
		}

		public string FrameCount
		{
			get
			{
				if (this.Player == null)
				{
					return string.Empty;
				}

				int frameCount = this.Player.FrameCount;

				return "/" + frameCount;
			}
		}

		public string TimePosition
		{
			get
			{
				if (this.Player == null)
				{
					return string.Empty;
				}

				// The layout with hours is chosen from the total duration, not the current
				// position, so position and duration share one layout for the whole video.
				if (this.Player.Duration.Hours > 0)
				{
					return this.Player.GetPosition().ToString(LocalizedStrings3.LocalizedText088());
				}

				return this.Player.GetPosition().ToString(LocalizedStrings3.LocalizedText089());
			}
		}

		public string TimeDuration
		{
			get
			{
				if (this.Player == null)
				{
					return string.Empty;
				}

				string time = this.Player.Duration.Hours > 0
					? this.Player.Duration.ToString(LocalizedStrings3.LocalizedText088())
					: this.Player.Duration.ToString(LocalizedStrings3.LocalizedText089());

				return "/" + time;
			}
		}

		public bool IsPlayingForward
		{
			get
			{
				if (this.Player == null) { return false; }
				return this.Player.GetState() == PlayState.Playing;
			}
		}

		public bool IsPlayingBackward
		{
			get
			{
				if (this.Player == null) { return false; }
				// Backward playback is reported from the Recording state.
				return this.Player.GetState() == PlayState.Recording;
			}
		}

		public bool IsSoundAvailable
		{
			get
			{
				if (this.Player == null) { return false; }
				return this.Player.IsSoundAvailable;
			}
		}

		public double SoundVolume
		{
			get
			{
				if (this.Player == null) { return 0.0; }
				return this.Player.SoundVolume;
			}
			set
			{
				if (this.Player != null)
				{
					// Unlike HideBackground, the change is announced even with no player, so a
					// bound control falls back to the getter's 0.0.
					this.Player.SoundVolume = value;
				}
				this.OnPropertyChanged("SoundVolume");
			}
		}

		public bool MuteSound
		{
			get
			{
				if (this.Player == null) { return false; }
				return this.Player.MuteSound;
			}
			set
			{
				if (this.Player != null)
				{
					this.Player.MuteSound = value;
				}
				this.OnPropertyChanged("MuteSound");
			}
		}

		public ICommand PlayForwardCommand
		{
			get
			{
				return this.playForwardCommand;
			}
		}

		public ICommand PlayBackwardCommand
		{
			get
			{
				return this.playBackwardCommand;
			}
		}

		public ICommand FrameForwardCommand
		{
			get
			{
				return this.frameForwardCommand;
			}
		}

		public ICommand FrameBackwardCommand
		{
			get
			{
				return this.frameBackwardCommand;
			}
		}

		private void SubscribeToPlayerEvents(FramePlayer player)
		{
			player.AddFrameChanged(new EventHandler(this.player_FrameIndexChanged));
			player.AddStateChanged(new EventHandler(this.player_StateChanged));
		}

		private void UnsubscribeFromPlayerEvents(FramePlayer player)
		{
			player.RemoveFrameChanged(new EventHandler(this.player_FrameIndexChanged));
			player.RemoveStateChanged(new EventHandler(this.player_StateChanged));
		}

		private void player_FrameIndexChanged(object sender, EventArgs e)
		{
			// The player may raise this on another thread; the update is handed to PostOrCall with
			// the captured context.
			ViewModelHelper.PostOrCall(this.sync, new Action(this.OnPlayerFrameIndexChanged));
		}

		private void OnPlayerFrameIndexChanged()
		{
			// A frame change alters the position values and whether a step is possible at either
			// end, so the frame commands are re-queried.
			this.OnPropertiesChanged("TimeTrackValue", "FrameIndex", "TimePosition");
			this.frameForwardCommand.InvalidateCanExecute();
			this.frameBackwardCommand.InvalidateCanExecute();
		}

		private void player_StateChanged(object sender, EventArgs e)
		{
			ViewModelHelper.PostOrCall(this.sync, new Action(this.OnPlayerStateChanged));
		}

		private void OnPlayerStateChanged()
		{
			// Frame-step availability depends on the Stopped state, so those commands are
			// re-queried here too.
			this.OnPropertiesChanged("IsPlayingForward", "IsPlayingBackward");
			this.frameForwardCommand.InvalidateCanExecute();
			this.frameBackwardCommand.InvalidateCanExecute();
		}

		private void OnPlayerChanged()
		{
			// Every player-derived property is announced because each getter now reads from the
			// new player or falls back to its default.
			this.OnPropertiesChanged(
				"IsVideoOpen",
				"HideBackground",
				"CanDropFrames",
				"IsSoundAvailable",
				"TimeTrackMaximum",
				"TimeTrackValue",
				"FrameIndex",
				"FrameCount",
				"TimeDuration",
				"IsPlayingForward",
				"IsPlayingBackward",
				"TimePosition",
				"SoundVolume",
				"MuteSound"
			);

			this.playForwardCommand.InvalidateCanExecute();
			this.playBackwardCommand.InvalidateCanExecute();
			this.frameForwardCommand.InvalidateCanExecute();
			this.frameBackwardCommand.InvalidateCanExecute();
		}

		/// <summary>
		/// Stops if already in Playing; at the last frame it rewinds to 0 first so playback has
		/// frames to run.
		/// </summary>
		private void PlayForwardOrPause()
		{
			if (this.Player == null)
			{
				return;
			}
			if (this.Player.GetState() == PlayState.Playing)
			{
				this.Player.Stop();
				return;
			}
			if (this.Player.FrameIndex == this.Player.FrameCount - 1)
			{
				this.Player.FrameIndex = 0;
			}
			this.Player.Play();
		}

		/// <summary>
		/// Mirror of PlayForwardOrPause for the Recording state; at frame 0 it jumps to the last
		/// frame before calling Pause.
		/// </summary>
		private void PlayBackwardOrPause()
		{
			if (this.Player == null)
			{
				return;
			}
			if (this.Player.GetState() == PlayState.Recording)
			{
				this.Player.Stop();
				return;
			}
			if (this.Player.FrameIndex == 0)
			{
				this.Player.FrameIndex = this.Player.FrameCount - 1;
			}
			this.Player.Pause();
		}

		private void EnsureVideoOpened()
		{
			if (!this.IsVideoOpen)
			{
				throw new ApplicationException(LocalizedStrings3.LocalizedText065());
			}
		}

		/// <summary>
		/// Reads Player without a null check, so call it only after EnsureVideoOpened.
		/// </summary>
		private void EnsureVideoIsNotPlaying()
		{
			if (this.Player.GetState() == PlayState.Playing || this.Player.GetState() == PlayState.Recording)
			{
				throw new ApplicationException(LocalizedStrings3.LocalizedText093());
			}
		}

		/// <summary>
		/// Unlike the play command, this throws instead of toggling when no video is open or
		/// playback already runs in either direction.
		/// </summary>
		public void PlayForward()
		{
			this.EnsureVideoOpened();
			this.EnsureVideoIsNotPlaying();
			if (this.Player.FrameIndex == this.Player.FrameCount - 1)
			{
				this.Player.FrameIndex = 0;
			}
			this.Player.Play();
		}

		public void Pause()
		{
			this.EnsureVideoOpened();
			// With a stopped player this does nothing.
			if (this.Player.GetState() == PlayState.Playing || this.Player.GetState() == PlayState.Recording)
			{
				this.Player.Stop();
			}
		}

		public void PlayBackward()
		{
			this.EnsureVideoOpened();
			this.EnsureVideoIsNotPlaying();
			if (this.Player.FrameIndex == 0)
			{
				this.Player.FrameIndex = this.Player.FrameCount - 1;
			}
			this.Player.Pause();
		}

		public void FrameForward()
		{
			this.EnsureVideoOpened();
			// Throws on the last frame; the command avoids this through CanFrameForward.
			if (this.Player.FrameIndex < this.Player.FrameCount - 1)
			{
				this.Player.FrameIndex = this.Player.FrameIndex + 1;
				return;
			}
			throw new ApplicationException(LocalizedStrings3.LocalizedText044());
		}

		private bool CanFrameForward()
		{
			if (this.IsVideoOpen && this.Player.GetState() == PlayState.Stopped)
			{
				return this.Player.FrameIndex < this.Player.FrameCount - 1;
			}
			return false;
		}

		public void FrameBackward()
		{
			this.EnsureVideoOpened();
			if (this.Player.FrameIndex > 0)
			{
				this.Player.FrameIndex = this.Player.FrameIndex - 1;
				return;
			}
			throw new ApplicationException(LocalizedStrings3.LocalizedText041());
		}

		private bool CanFrameBackward()
		{
			if (this.IsVideoOpen && this.Player.GetState() == PlayState.Stopped)
			{
				return this.Player.FrameIndex > 0;
			}
			return false;
		}

		public void GoToFrame(int frameIndex)
		{
			this.EnsureVideoOpened();
			if (frameIndex < 0 || frameIndex >= this.Player.FrameCount)
			{
				throw new ArgumentOutOfRangeException("frameIndex", "Индекс кадра выходит за допустимые границы");
			}

			// Stops first, so any playback ends at the chosen frame.
			this.Player.Stop();
			this.Player.FrameIndex = frameIndex;
		}

	    private void SetTimeTrackValue(double value)
		{
			if (this.Player != null)
			{
				// The state is read before Stop so that dragging the track during playback resumes
				// in the same direction afterwards.
				PlayState prevState = this.Player.GetState();

				this.Player.Stop();
				// Clamps the slider value into 0..FrameCount-1; e.g. with 10 frames, 12.6 rounds
				// to 13 and clamps to 9, and -3 becomes 0. Math.Round sends halves to even, so 2.5
				// gives 2.
				int frameIndex = Math.Max(0, Math.Min(this.Player.FrameCount - 1, (int)Math.Round(value)));
				this.Player.FrameIndex = frameIndex;
			    switch (prevState)
			    {
			        case PlayState.Playing:
			            this.Player.Play();
			            break;
			        case PlayState.Recording:
			            this.Player.Pause();
			            break;
			    }
			}
		}

		/// <summary>
		/// Returns null with no player; RestorePlaybackState ignores a null state.
		/// </summary>
		public object SavePlaybackState()
		{
			if (this.Player == null)
			{
				return null;
			}

			return this.Player.SaveState();
		}

		public void RestorePlaybackState(object state)
		{
			if (this.Player != null && state != null)
			{
				this.Player.RestoreState(state);
				// Only these two properties are re-announced after the restore.
				this.OnPropertiesChanged("HideBackground", "CanDropFrames");
			}
		}
	}
}
