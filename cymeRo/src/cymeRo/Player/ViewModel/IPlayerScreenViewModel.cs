using System.ComponentModel;
using cymeRo.ViewModel;

namespace cymeRo.Player.ViewModel
{
    /// <summary>
    /// One screen of the player: it can be selected for export and editing, and in full screen it
    /// shows the playback controls.
    /// </summary>
    internal interface IPlayerScreenViewModel : IScreenControlsDataContext, INotifyPropertyChanged
    {
        bool IsSelected { get; set; }

        bool IsEditable { get; set; }

        /// <summary>
        /// Set while the screen is full screen, else null.
        /// </summary>
        IPlaybackController PlaybackController { get; set; }
    }
}
