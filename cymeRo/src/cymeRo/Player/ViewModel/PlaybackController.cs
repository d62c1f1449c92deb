/*
 * Exposes a VideoPlayer's playback state to bindings as properties and commands, and translates
 * commands and public calls into calls on the player. Assigning Player moves the event handlers
 * from the old player to the new one, then raises change notifications for every player-backed
 * property and re-queries all four commands. While a player is attached, its FrameIndexChanged and
 * StateChanged events refresh the position text and the frame-step commands. Each player-backed
 * getter returns false, zero or an empty string when no player is set. The public methods throw
 * ApplicationException or ArgumentOutOfRangeException on invalid requests, while the play/pause
 * command handlers return quietly without a player.
 */
using System;
using System.Windows.Input;
using zensaNix;

namespace cymeRo.Player.ViewModel
{
  internal class PlaybackController : ViewModelBase, IPlaybackController
  {
    #region Data

    /// <summary>
    /// Null means no video is open; every player-backed member checks this before touching the
    /// player.
    /// </summary>
    private VideoPlayer player;

    private readonly DelegateCommand playForwardCommand;
    private readonly DelegateCommand playBackwardCommand;
    private readonly DelegateCommand frameForwardCommand;
    private readonly DelegateCommand frameBackwardCommand;

    #endregion Data

    public PlaybackController()
    {
      // The play commands depend only on a player being present, while the frame-step commands
      // also depend on play state and position, so they are re-queried on every frame and state
      // event.
      this.playForwardCommand = new DelegateCommand(PlayForwardOrPause, () => IsVideoOpen);
      this.playBackwardCommand = new DelegateCommand(PlayBackwardOrPause, () => IsVideoOpen);
      this.frameForwardCommand = new DelegateCommand(FrameForward, CanFrameForward);
      this.frameBackwardCommand = new DelegateCommand(FrameBackward, CanFrameBackward);
    }

    #region IPlaybackController members

    public VideoPlayer Player
    {
      get { return this.player; }
      set
      {
        // The old value is captured before SetPropertyValue overwrites the field so its handlers
        // can still be detached, stopping a replaced player from raising notifications here.
        var oldPlayer = this.player;
        // The swap work runs only when SetPropertyValue returns true, so assigning the same player
        // twice does not resubscribe or double its handlers.
        if (SetPropertyValue(value, ref this.player, () => Player))
        {
          if (oldPlayer != null)
          {
            UnsubscribeFromPlayerEvents(oldPlayer);
          }
          if (value != null)
          {
            SubscribeToPlayerEvents(value);
          }
          OnPlayerChanged();
        }
      }
    }

    public bool IsVideoOpen
    {
      get { return (this.Player != null); }
    }

    public bool HideBackground
    {
      get { return ((this.Player != null) ? this.Player.HideBackground : false); }
      set
      {
        if (this.Player != null)
        {
          this.Player.HideBackground = value;
          // The notification is raised only when a player took the value; compare SoundVolume,
          // which notifies even without a player.
          OnPropertyChanged(() => HideBackground);
        }
      }
    }

    public bool CanDropFrames
    {
      get { return ((this.Player != null) ? this.Player.CanDropFrames : false); }
      set
      {
        if (this.Player != null)
        {
          this.Player.CanDropFrames = value;
          OnPropertyChanged(() => CanDropFrames);
        }
      }
    }

    public double TimeTrackMaximum
    {
      // Last valid frame index, e.g. 250 frames gives a track range of 0 to 249.
      get { return ((this.Player != null) ? this.Player.FrameCount - 1 : 0); }
    }

    public double TimeTrackValue
    {
      get { return ((this.Player != null) ? this.Player.FrameIndex : 0); }
      set { SetTimeTrackValue(value); }
    }

    public string FrameIndex
    {
      get
      {
        if (this.Player != null)
        {
          // Digit count of FrameCount for zero padding: 250 gives floor(2.39 + 1) = 3, so index 7
          // shows as "008"; 1000 gives 4 digits.
          int length = (int)Math.Floor(Math.Log10(this.Player.FrameCount) + 1);
          // Shown one-based, so the zero-based index 0 displays as 1.
          return (this.Player.FrameIndex + 1).ToString("D" + length);
        }
        return string.Empty;
      }
    }

    public string FrameCount
    {
      get { return (this.Player != null) ? ("/" + this.Player.FrameCount) : string.Empty; }
    }

    public string TimePosition
    {
      get
      {
        if (this.Player != null)
        {
          // The format depends on Duration rather than the current position, so position and
          // duration text keep the same layout throughout a video.
          string hms = (this.Player.Duration.Hours > 0) ? Placeholders.fmtHMS_TimeSpan() : Placeholders.fmtMS_TimeSpan();
          return this.Player.GetPosition().ToString(hms);
        }
        return string.Empty;
      }
    }

    public string TimeDuration
    {
      get
      {
        if (this.Player != null)
        {
          string hms = (this.Player.Duration.Hours > 0) ? Placeholders.fmtHMS_TimeSpan() : Placeholders.fmtMS_TimeSpan();
          return "/" + this.Player.Duration.ToString(hms);
        }
        return string.Empty;
      }
    }

    public bool IsPlayingForward
    {
      get { return (this.Player != null) && (this.Player.PlayState == PlaybackState.Forward); }
    }

    public bool IsPlayingBackward
    {
      get { return (this.Player != null) && (this.Player.PlayState == PlaybackState.Backward); }
    }

    public bool IsSoundAvailable
    {
      get { return ((this.Player != null) ? this.Player.IsSoundAvailable : false); }
    }

    public double SoundVolume
    {
      get { return ((this.Player != null) ? this.Player.SoundVolume : 0.0); }
      set
      {
        if (this.Player != null)
        {
          this.Player.SoundVolume = value;
        }
        // Notifies even without a player so a bound control is re-read and falls back to the
        // getter's 0.0.
        OnPropertyChanged(() => SoundVolume);
      }
    }

    public bool MuteSound
    {
      get { return ((this.Player != null) ? this.Player.MuteSound : false); }
      set
      {
        if (this.Player != null)
        {
          this.Player.MuteSound = value;
        }
        OnPropertyChanged(() => MuteSound);
      }
    }

    public ICommand PlayForwardCommand
    {
      get { return this.playForwardCommand; }
    }

    public ICommand PlayBackwardCommand
    {
      get { return this.playBackwardCommand; }
    }

    public ICommand FrameForwardCommand
    {
      get { return this.frameForwardCommand; }
    }

    public ICommand FrameBackwardCommand
    {
      get { return this.frameBackwardCommand; }
    }

    #endregion IPlaybackController members

    #region Private methods

    #region Events handling

    private void SubscribeToPlayerEvents(VideoPlayer player)
    {
      player.FrameIndexChanged += player_FrameIndexChanged;
      player.StateChanged += player_StateChanged;
    }

    private void UnsubscribeFromPlayerEvents(VideoPlayer player)
    {
      player.FrameIndexChanged -= player_FrameIndexChanged;
      player.StateChanged -= player_StateChanged;
    }

    private void player_FrameIndexChanged(object sender, EventArgs e)
    {
      // A frame change moves the slider, counter and time text, and can enable or disable stepping
      // at the first or last frame.
      OnPropertiesChanged(() => TimeTrackValue, () => FrameIndex, () => TimePosition);
      this.frameForwardCommand.InvalidateCanExecute();
      this.frameBackwardCommand.InvalidateCanExecute();
    }

    private void player_StateChanged(object sender, EventArgs e)
    {
      // Frame stepping is allowed only while Paused, so a state change re-queries both step
      // commands.
      OnPropertiesChanged(() => IsPlayingForward, () => IsPlayingBackward);
      this.frameForwardCommand.InvalidateCanExecute();
      this.frameBackwardCommand.InvalidateCanExecute();
    }

    private void OnPlayerChanged()
    {
      // A new or removed player can change every player-backed value at once.
      OnPropertiesChanged(
        () => HideBackground,
        () => CanDropFrames,
        () => TimeTrackMaximum,
        () => TimeTrackValue,
        () => FrameIndex,
        () => FrameCount,
        () => TimePosition,
        () => TimeDuration,
        () => IsPlayingForward,
        () => IsPlayingBackward,
        () => IsSoundAvailable,
        () => SoundVolume,
        () => MuteSound);

      // The play commands depend only on IsVideoOpen, which changes only here.
      this.playForwardCommand.InvalidateCanExecute();
      this.playBackwardCommand.InvalidateCanExecute();
      this.frameForwardCommand.InvalidateCanExecute();
      this.frameBackwardCommand.InvalidateCanExecute();
    }

    #endregion Events handling

    #region Methods

    /// <summary>
    /// Toggles: pauses when already playing forward, otherwise starts forward playback, including
    /// from a backward run.
    /// </summary>
    private void PlayForwardOrPause()
    {
      if (this.Player == null) { return; }
      if (this.Player.PlayState == PlaybackState.Forward)
      {
        this.Player.Pause();
        return;
      }
      // At the end, e.g. index 249 of 250 frames, playback restarts from frame 0.
      if (this.Player.FrameIndex == this.Player.FrameCount - 1)
      {
        this.Player.FrameIndex = 0;
      }
      this.Player.PlayForward();
    }

    private void PlayBackwardOrPause()
    {
      if (this.Player == null) { return; }
      if (this.Player.PlayState == PlaybackState.Backward)
      {
        this.Player.Pause();
        return;
      }
      // Mirror of the forward case: at frame 0, backward playback starts from the last frame.
      if (this.Player.FrameIndex == 0)
      {
        this.Player.FrameIndex = this.Player.FrameCount - 1;
      }
      this.Player.PlayBackward();
    }

    private void EnsureVideoOpened()
    {
      if (!IsVideoOpen)
      {
        throw new ApplicationException(Placeholders.Message_NoMotionLoadedToPlay());
      }
    }

    /// <summary>
    /// Dereferences Player, so callers run EnsureVideoOpened first; any state other than Forward or
    /// Backward passes.
    /// </summary>
    private void EnsureVideoIsNotPlaying()
    {
      if (this.Player.PlayState == PlaybackState.Forward ||
          this.Player.PlayState == PlaybackState.Backward)
      {
        throw new ApplicationException(Placeholders.Message_MotionIsAlreadyPlaying());
      }
    }

    #region Public methods

    /// <summary>
    /// Unlike the command handler, this throws when already playing instead of toggling.
    /// </summary>
    public void PlayForward()
    {
      EnsureVideoOpened();
      EnsureVideoIsNotPlaying();
      if (this.Player.FrameIndex == this.Player.FrameCount - 1)
      {
        this.Player.FrameIndex = 0;
      }
      this.Player.PlayForward();
    }

    public void Pause()
    {
      EnsureVideoOpened();
      // Does nothing when the player is not playing forward or backward.
      if (this.Player.PlayState == PlaybackState.Forward ||
          this.Player.PlayState == PlaybackState.Backward)
      {
        this.Player.Pause();
      }
    }

    public void PlayBackward()
    {
      EnsureVideoOpened();
      EnsureVideoIsNotPlaying();
      if (this.Player.FrameIndex == 0)
      {
        this.Player.FrameIndex = this.Player.FrameCount - 1;
      }
      this.Player.PlayBackward();
    }

    public void FrameForward()
    {
      EnsureVideoOpened();
      // Steps in any play state and throws on the last frame; CanFrameForward keeps the bound
      // command from reaching that case.
      if (this.Player.FrameIndex < this.Player.FrameCount - 1)
      {
        this.Player.FrameIndex = this.Player.FrameIndex + 1;
      }
      else throw new ApplicationException(Placeholders.Message_FrameForwardOnLastFrame());
    }

    private bool CanFrameForward()
    {
      // Stricter than FrameForward itself: also requires Paused.
      return IsVideoOpen &&
             (this.Player.PlayState == PlaybackState.Paused) &&
             (this.Player.FrameIndex < this.Player.FrameCount - 1);
    }

    public void FrameBackward()
    {
      EnsureVideoOpened();
      // Throws on frame 0; CanFrameBackward disables the command there.
      if (this.Player.FrameIndex > 0)
      {
        this.Player.FrameIndex = this.Player.FrameIndex - 1;
      }
      else throw new ApplicationException(Placeholders.Message_FrameBackwardOnFirstFrame());
    }

    private bool CanFrameBackward()
    {
      return IsVideoOpen &&
             (this.Player.PlayState == PlaybackState.Paused) &&
             (this.Player.FrameIndex > 0);
    }

    public void SelectFrame(int frameIndex)
    {
      EnsureVideoOpened();
      // Accepts 0 to FrameCount - 1 inclusive, e.g. 0..249 for 250 frames.
      if (frameIndex < 0 || frameIndex >= this.Player.FrameCount)
      {
        throw new ArgumentOutOfRangeException("frameIndex", "Frame index is out of range.");
      }
      this.Player.FrameIndex = frameIndex;
    }

    private void SetTimeTrackValue(double value)
    {
      if (this.Player != null)
      {
        // The state is remembered because the player is paused before seeking and then restarted
        // in the same direction; a player that was not playing stays paused.
        var oldPlayState = this.Player.PlayState;
        this.Player.Pause();
        // Rounds then clamps to the valid range: with 250 frames, 260.4 becomes 249, -3 becomes 0,
        // and 12.5 becomes 12 because Math.Round rounds halves to even.
        int newFrameIndex = Math.Max(0, Math.Min(this.Player.FrameCount - 1, (int)Math.Round(value)));
        this.Player.FrameIndex = newFrameIndex;
        switch (oldPlayState)
        {
          case PlaybackState.Forward:
            this.Player.PlayForward();
            break;
          case PlaybackState.Backward:
            this.Player.PlayBackward();
            break;
        }
      }
    }

    public object SavePlaybackState()
    {
      // The state object is opaque here and only passed back to RestorePlaybackState; it is null
      // when no video is open.
      return (this.Player != null) ? this.Player.SavePlaybackState() : null;
    }

    public void RestorePlaybackState(object state)
    {
      // A null state or a missing player makes this a no-op.
      if (this.Player != null && state != null)
      {
        this.Player.RestorePlaybackState(state);
        // Position and play-state bindings are refreshed here directly after the restore.
        OnPropertiesChanged(() => TimeTrackValue, () => FrameIndex, () => TimePosition, () => IsPlayingForward, () => IsPlayingBackward);
      }
    }

    #endregion Public methods

    #endregion Methods

    #endregion Private methods
  }
}
