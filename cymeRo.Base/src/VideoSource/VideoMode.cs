using System.Runtime.Serialization;
using cymeRo.Base.Properties;

namespace cymeRo.Base.VideoSource
{
    /// <summary>
    /// Defines a video mode for a video source; channels delivered and their compound resolution
    /// and pixel format, frames per second.
    /// </summary>
    [DataContract]
    public sealed class VideoMode : System.IEquatable<VideoMode>
    {
        [DataMember]
        private readonly string name;
        [DataMember]
        private readonly int framesPerSecond;
        [DataMember]
        private readonly ChannelDescriptor primaryChannelDescriptor;
        [DataMember]
        private readonly ChannelDescriptor secondaryChannelDescriptor;

        /// <summary>
        /// Constructs a new instance of the <see cref="VideoMode"/> class.
        /// </summary>
        /// <param name="framesPerSecond"> Frames per second rate to capture. </param>
        /// <param name="primaryChannelDescriptor"> The primary channel descriptor. </param>
        /// <param name="secondaryChannelDescriptor">
        /// The secondary channel descriptor; may be <c>null</c>.
        /// </param>
        /// <param name="name"> The display name of the video mode; may be <c>null</c>. </param>
        public VideoMode(int framesPerSecond, ChannelDescriptor primaryChannelDescriptor, ChannelDescriptor secondaryChannelDescriptor = null, string name = null)
        {
            // The name must be set after the descriptors, because FormatName reads them; the
            // primary descriptor must not be null when no name is given.
            this.framesPerSecond = framesPerSecond;
            this.primaryChannelDescriptor = primaryChannelDescriptor;
            this.secondaryChannelDescriptor = secondaryChannelDescriptor;
            this.name = name ?? FormatName();
        }

        private string FormatName()
        {
            if (secondaryChannelDescriptor == null)
            {
                return string.Format(
                    Resources.VideoModeDefaultNameFormat,
                    primaryChannelDescriptor.Resolution,
                    framesPerSecond,
                    primaryChannelDescriptor.Name,
                    string.Empty,
                    string.Empty);
            }

            // When the channels share a resolution, the shorter format names the resolution once
            // and joins the channel names with "+".
            if (secondaryChannelDescriptor.Resolution == primaryChannelDescriptor.Resolution)
            {
                return string.Format(
                    Resources.VideoModeDefaultNameFormat,
                    primaryChannelDescriptor.Resolution,
                    framesPerSecond,
                    primaryChannelDescriptor.Name,
                    "+",
                    secondaryChannelDescriptor.Name);
            }

            return string.Format(
                Resources.VideoModeDefaultNameFormatDifferentResolution,
                primaryChannelDescriptor.Resolution,
                primaryChannelDescriptor.Name,
                secondaryChannelDescriptor.Resolution,
                secondaryChannelDescriptor.Name,
                framesPerSecond);
        }
        /// <summary>
        /// Gets the display name of the video mode with all of its channels and rates.
        /// </summary>
        public string Name { get { return name; } }
        /// <summary>
        /// Gets the frames per second rate of the video mode.
        /// </summary>
        public int FramesPerSecond { get { return framesPerSecond; } }
        /// <summary>
        /// Gets the primary channel descriptor.
        /// </summary>
        public ChannelDescriptor PrimaryChannelDescriptor { get { return primaryChannelDescriptor; } }
        /// <summary>
        /// Gets the secondary channel descriptor; may be <c>null</c>.
        /// </summary>
        public ChannelDescriptor SecondaryChannelDescriptor { get { return secondaryChannelDescriptor; } }
        /// <summary>
        /// Gets whether the video mode is able to produce a depth channel; the secondary channel.
        /// </summary>
        public bool HasSecondaryChannel { get { return secondaryChannelDescriptor != null; } }
        /// <inheritdoc/>
        public override string ToString()
        {
            return name;
        }
        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Hash and equality use the display name, so two otherwise equal modes with different
            // names are neither equal nor compoundable.
            return
                name.GetHashCode() ^
                framesPerSecond ^
                primaryChannelDescriptor.GetHashCode() ^
                (secondaryChannelDescriptor != null ? secondaryChannelDescriptor.GetHashCode() : 0);
        }
        /// <inheritdoc/>
        public bool Equals(VideoMode other)
        {
            if ((object)other == null)
            {
                return false;
            }

            return
                name == other.name &&
                framesPerSecond == other.framesPerSecond &&
                primaryChannelDescriptor == other.primaryChannelDescriptor &&
                secondaryChannelDescriptor == other.secondaryChannelDescriptor;
        }
        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as VideoMode);
        }
        /// <inheritdoc/>
        public static bool operator ==(VideoMode left, VideoMode right)
        {
            if ((object)left == null)
            {
                return (object)right == null;
            }

            return left.Equals(right);
        }
        /// <inheritdoc/>
        public static bool operator !=(VideoMode left, VideoMode right)
        {
            return !(left == right);
        }
        /// <summary>
        /// Determines whether two video modes can be compounded together to achieve greater variety modes,
        /// such as RGB+Depth.
        /// </summary>
        /// <param name="other">
        /// The video mode to compound with.
        /// </param>
        /// <returns> Whether channels are compatible. </returns>
        public bool CanBeCompoundedWith(VideoMode other)
        {
            if (other == null)
            {
                return false;
            }

            // Compounding needs the same name and rate and compatible channels in both slots.
            // Differing channel formats are allowed only where the channels agree on depth.
            return
                name == other.name &&
                framesPerSecond == other.framesPerSecond &&
                ChannelDescriptor.CanBeCompoundedWithEachOther(primaryChannelDescriptor, other.primaryChannelDescriptor) &&
                ChannelDescriptor.CanBeCompoundedWithEachOther(secondaryChannelDescriptor, other.secondaryChannelDescriptor);
        }
    }
}
