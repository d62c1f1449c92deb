/*
 * Exposes a video source to the screen's controls and works out whether the screen's primary
 * channel shows depth, by matching its name against the source's current mode. It also holds an
 * alignment-grid toggle, which raises change notification through the base class's
 * SetPropertyValue.
 */
using cymeRo.Base.VideoSource;
using zensaNix.VideoPanel;

namespace cymeRo.Recorder.ViewModel {
    internal class VideoScreenViewModel : cymeRo.ViewModel.VideoScreenControlsDataContextBase {
        readonly IVideoSource videoSource;
        bool showAlignmentGrid = false;


        public VideoScreenViewModel(VideoPanelScreen screen, IVideoSource videoSource) : base(screen) {
            this.videoSource = videoSource;
        }

        public IVideoSource VideoSource { get { return videoSource; } }

        protected override bool PrimaryChannelIsDepth {
            get {
                var mode = videoSource.CurrentMode;
                // With no current mode there are no channel descriptors, so the channel counts as
                // not depth.
                if (mode == null)
                    return false;

                // If the screen's channel name differs from the mode's primary descriptor, the
                // screen is taken to show the mode's secondary channel.
                return mode.PrimaryChannelDescriptor.Name == Screen.PrimaryChannel.Name
                    ? mode.PrimaryChannelDescriptor.IsDepth
                    : mode.SecondaryChannelDescriptor.IsDepth;
            }
        }

        public bool ShowAlignmentGrid { get { return showAlignmentGrid; } set { SetPropertyValue(value, ref showAlignmentGrid, "ShowAlignmentGrid"); } }
    }
}
