namespace cymeRo.Base.VideoSource
{
    /// <summary>
    /// Associates a <see cref="ChannelDescriptor"/> with a device model to produce an unique
    /// channel display name.
    /// </summary>
    public sealed class RenderChannelDescriptor
    {
        /// <summary>
        /// Pairs a channel with the device model name so that the same channel from different
        /// models can be told apart in display.
        /// </summary>
        private readonly ChannelDescriptor channel;
        private readonly string videoSourceModelName;

        /// <summary>
        /// Gets a new instance of the <see cref="RenderChannelDescriptor"/> class.
        /// </summary>
        /// <param name="source">
        /// The source of the channel; name of the device model will be used for instance naming.
        /// </param>
        /// <param name="channelDescriptor">
        /// The channel descriptor to provide channel information.
        /// </param>
        /// <returns> A new instance of the <see cref="RenderChannelDescriptor"/> class. </returns>
        public static RenderChannelDescriptor FromVideoSource(IVideoSource source, ChannelDescriptor channelDescriptor)
        {
            // A missing source or descriptor gives null rather than an exception.
            if (source == null || channelDescriptor == null)
            {
                return null;
            }

            return new RenderChannelDescriptor(channelDescriptor, source.ModelName);
        }

        /// <summary>
        /// Gets a new instance of the <see cref="RenderChannelDescriptor"/> class. Channel descriptor will
        /// be taken from the <see cref="IVideoSource.CurrentMode"/>
        /// </summary>
        /// <param name="source">
        /// The source of the channel; name of the device model will be used for instance naming;
        /// channel descriptor will be taken from the source's <see cref="IVideoSource.CurrentMode"/>.
        /// </param>
        /// <param name="isPrimary">
        /// Whether the primary or secondary channel descriptor should be used.
        /// </param>
        /// <returns> A new instance of the <see cref="RenderChannelDescriptor"/> class. </returns>
        public static RenderChannelDescriptor FromVideoSourceCurrentMode(IVideoSource source, bool isPrimary)
        {
            if (source != null)
            {
                var mode = source.CurrentMode;
                if (isPrimary)
                {
                    return FromVideoSource(source, mode.PrimaryChannelDescriptor);
                }
                // Asking for the secondary channel of a mode that has none gives null.
                if (mode.HasSecondaryChannel)
                {
                    return FromVideoSource(source, mode.SecondaryChannelDescriptor);
                }
            }

            return null;
        }

        /// <summary>
        /// Constructs a new channel descriptor.
        /// </summary>
        /// <param name="channel"> The original descriptor of the channel. </param>
        /// <param name="videoSourceModelName">
        /// The display name of the source device model; shall not be <c>null</c>.
        /// </param>
        public RenderChannelDescriptor(ChannelDescriptor channel, string videoSourceModelName)
        {
            this.channel = channel;
            this.videoSourceModelName = videoSourceModelName;
        }
        /// <summary>
        /// Gets the original channel descriptor of this instance.
        /// </summary>
        public ChannelDescriptor Channel
        {
            get { return channel; }
        }
        /// <summary>
        /// Gets the display name of the source device model.
        /// </summary>
        public string VideoSourceModelName
        {
            get { return videoSourceModelName; }
        }
        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Format("{0}: {1}", VideoSourceModelName, Channel);
        }
    }
}
