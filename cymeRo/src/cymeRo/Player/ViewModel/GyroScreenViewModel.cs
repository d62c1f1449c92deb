using cymeRo.ViewModel;
using zensaNix.VideoPanel;

namespace cymeRo.Player.ViewModel
{
    /// <summary>
    /// A player screen showing one gyroscope's track.
    /// </summary>
    internal sealed class GyroScreenViewModel : ScreenControlsDataContextBase, IPlayerScreenViewModel
    {
        private readonly DeviceInfo3 channel;
        private bool isSelected;
        private bool isEditable;
        private IPlaybackController playbackController;

        public GyroScreenViewModel(VideoPanelScreen screen, DeviceInfo3 channel)
            : base(screen)
        {
            this.channel = channel;
        }

        public DeviceInfo3 Channel
        {
            get { return channel; }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set { SetPropertyValue(value, ref isSelected); }
        }

        public bool IsEditable
        {
            get { return isEditable; }
            set { SetPropertyValue(value, ref isEditable); }
        }

        public IPlaybackController PlaybackController
        {
            get { return playbackController; }
            set { SetPropertyValue(value, ref playbackController); }
        }
    }
}
