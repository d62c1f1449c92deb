using System;
using System.Collections.Generic;
using zensaNix;
using zensaNix.VideoPanel;
using cymeRo.ViewModel;

internal sealed class PlaybackViewModel : ViewModelBase, IDisposable
{
	private readonly FrameRecorder recorder;
	private readonly FramePlayer player;
	private readonly IReadOnlyCollection<VideoPanelScreen> screens;
	private readonly IPlaybackController playback;
	private readonly TimeTrackSelectionViewModel timeline = new TimeTrackSelectionViewModel();
	private bool playbackControlsEnabled = true;

	/// <summary>
	/// Create new instance of <see cref="PlaybackViewModel"/>.
	/// </summary>
	/// <param name="source">Frame source to play back.</param>
	/// <param name="index">Source index.</param>
	/// <param name="screenTitle">Screen title.</param>
	/// <param name="codecs">Optional codec factory.</param>
	public PlaybackViewModel(IFrameSource source, Int32 index, String screenTitle, CodecFactory codecs = null)
	{
		recorder = new FrameRecorder();
		recorder.AddSource(source, index, null);
		player = OpenVideoWorkflow.CreatePlayer(recorder, codecs, false);
		var computeScreen = OpenVideoWorkflow.CreateVideoScreen(Player.GetTracks(), screenTitle);
		computeScreen.Layout = VideoPanelScreenLayout.Merged;
		screens = new[] { computeScreen };
		playback = new PlaybackController { Player = Player };
	}

	public void Dispose()
	{
		ApplicationHelpers.DisposeChildren(Player);
	}

	/// <summary>
	/// Get player for playback controls.
	/// </summary>
	public FramePlayer Player => player;

	/// <summary>
	/// Enumerate content <see cref="VideoPanelScreen"/>.
	/// </summary>
	public IReadOnlyCollection<VideoPanelScreen> Screens => screens;

	/// <summary>
	/// Get playback controller.
	/// </summary>
	public IPlaybackController Playback => playback;

	/// <summary>
	/// Get time line selection.
	/// </summary>
	public TimeTrackSelectionViewModel TimeTrackSelection => timeline;

	/// <summary>
	/// Get or set whether playback controls are enabled.
	/// </summary>
	public Boolean PlaybackControlsEnabled
	{
		get => playbackControlsEnabled;
		set => SetPropertyValue(value, ref playbackControlsEnabled);
	}
}
