using cymeRo.ViewModel;
using zensaNix.VideoPanel;

namespace cymeRo.Player.ViewModel
{
    /// <summary>
    /// A player screen showing one sensor's colour and depth tracks.
    /// </summary>
    internal sealed class VideoScreenViewModel : VideoScreenControlsDataContextBase, IPlayerScreenViewModel
    {
        private readonly string depthChannelName;
        private readonly IDeviceInfo2[] channels;
        private bool isSelected;
        private bool isEditable;
        private IPlaybackController playbackController;

        /// <summary>
        /// The primary channel name is the depth channel's, or null when the screen has no depth track.
        /// </summary>
        public VideoScreenViewModel(VideoPanelScreen screen, string primaryChannelName, IDeviceInfo2[] channels)
            : base(screen)
        {
            depthChannelName = primaryChannelName;
            this.channels = channels;
        }

        public IDeviceInfo2[] Channels
        {
            get { return channels; }
        }

        protected override bool PrimaryChannelIsDepth
        {
            get { return depthChannelName != null && Screen.PrimaryChannel.Name == depthChannelName; }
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
