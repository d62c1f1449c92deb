/*
 * Playback contract for an opened video. It covers a time track value and maximum, frame and time
 * readouts, direction flags, and sound mute and volume. Commands and matching methods play, pause
 * and step frames.
 */
using System.Windows.Input;


namespace cymeRo.ViewModel;

internal interface IPlaybackController
{
    bool IsVideoOpen
    {
        get;
    }
    bool HideBackground
    {
        get;
        set;
    }
    bool CanDropFrames
    {
        get;
        set;
    }
    double TimeTrackValue
    {
        get;
        set;
    }
    double TimeTrackMaximum
    {
        get;
    }
    /// <summary>
    /// Frame and time readouts are strings for display, not numbers for arithmetic.
    /// </summary>
    string FrameIndex
    {
        get;
    }
    string FrameCount
    {
        get;
    }
    string TimePosition
    {
        get;
    }
    string TimeDuration
    {
        get;
    }
    bool IsPlayingForward
    {
        get;
    }
    bool IsPlayingBackward
    {
        get;
    }
    bool IsSoundAvailable
    {
        get;
    }
    bool MuteSound
    {
        get;
        set;
    }
    double SoundVolume
    {
        get;
        set;
    }
    ICommand PlayForwardCommand
    {
        get;
    }
    ICommand PlayBackwardCommand
    {
        get;
    }
    ICommand FrameForwardCommand
    {
        get;
    }
    ICommand FrameBackwardCommand
    {
        get;
    }
    void PlayForward();
    void PlayBackward();
    void Pause();
    void FrameForward();
    void FrameBackward();
    /// <summary>
    /// Seeks by integer frame index, whereas TimeTrackValue is a double position on the track.
    /// </summary>
    void GoToFrame(int frameIndex);
}
