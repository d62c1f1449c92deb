using System.Runtime.Serialization;
using cymeRo.Base.Properties;

namespace cymeRo.Base.VideoSource
{
    /// <summary>
    /// Describes a channel of a <see cref="VideoMode"/>.
    /// </summary>
    [DataContract]
    public sealed class ChannelDescriptor : System.IEquatable<ChannelDescriptor>
    {
        /// <summary>
        /// Defines the default name for the color channel.
        /// </summary>
        public static readonly string NameForRgb = Resources.DefaultNameForRgb;
        /// <summary>
        /// Defines the default name for the depth channel.
        /// </summary>
        public static readonly string NameForDepth = Resources.DefaultNameForDepth;

        [DataMember]
        private readonly string name;
        [DataMember]
        private readonly VideoFormat format;
        [DataMember]
        private readonly VideoResolution resolution;

        /// <summary>
        /// Creates a new instance of the <see cref="ChannelDescriptor"/> class.
        /// </summary>
        /// <param name="format"> The data format of the channel. </param>
        /// <param name="resolution"> The data resolution of the channel. </param>
        public ChannelDescriptor(VideoFormat format, VideoResolution resolution)
        {
            this.format = format;
            this.resolution = resolution;
            // The name is derived from the format, so every depth channel gets the depth name and
            // every other channel the color name. The name therefore enters equality and
            // compatibility through the format.
            this.name = IsDepth ? NameForDepth : NameForRgb;
        }
        /// <summary>
        /// Gets whether the channel carries depth data.
        /// </summary>
        public bool IsDepth { get { return this.format == VideoFormat.Depth; } }
        /// <summary>
        /// Gets the name of the channel.
        /// </summary>
        public string Name { get { return name; } }
        /// <summary>
        /// Gets the data format of the channel.
        /// </summary>
        public VideoFormat Format { get { return format; } }
        /// <summary>
        /// Gets the data resolution of the channel.
        /// </summary>
        public VideoResolution Resolution { get { return resolution; } }
        /// <summary>
        /// Gets the size in bytes of a singe data frame.
        /// </summary>
        public int DataSizeInBytes
        {
            get
            {
                switch(format)
                {
                    case VideoFormat.BayerRggb:
                    case VideoFormat.BayerGrbg:
                        // Bytes per pixel by format: 1 for Bayer, 2 for depth and YUYV, 1.5 for
                        // I420, 3 for 24-bit and JPEG, and 4 otherwise. A 640x480 I420 frame is
                        // 460800 bytes.
                        return resolution.TotalPixels;
                    case VideoFormat.Depth:
                    case VideoFormat.Yuyv:
                        return resolution.TotalPixels << 1;
                    case VideoFormat.I420:
                        return (resolution.TotalPixels * 3) >> 1;
                    case VideoFormat.BitmapBgr24:
                    case VideoFormat.BitmapRgb24:
                    case VideoFormat.Jpeg:
                        return resolution.TotalPixels * 3;
                    default:
                        return resolution.TotalPixels << 2;
                }
            }
        }
        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Format("{0}: {1} ({2})", name, resolution, format);
        }
        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // XOR of the fields can collide, for example when width and height are swapped. That
            // costs only hash spread, not correctness.
            return name.GetHashCode() ^ (int)format ^ resolution.Width ^ resolution.Height;
        }
        /// <inheritdoc/>
        public bool Equals(ChannelDescriptor other)
        {
            if ((object)other == null)
            {
                return false;
            }

            return name == other.name && resolution == other.resolution && format == other.format;
        }
        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as ChannelDescriptor);
        }
        /// <inheritdoc/>
        public static bool operator ==(ChannelDescriptor left, ChannelDescriptor right)
        {
            if ((object)left == null)
            {
                return (object)right == null;
            }

            return left.Equals(right);
        }
        /// <inheritdoc/>
        public static bool operator !=(ChannelDescriptor left, ChannelDescriptor right)
        {
            return !(left == right);
        }
        /// <summary>
        /// Determines if this channel can be compounded with <paramref name="other"/>.
        /// </summary>
        /// <param name="other"> Other channel to compound with. </param>
        /// <returns> Whether channels are compatible. </returns>
        public bool CanBeCompoundedWith(ChannelDescriptor other)
        {
            if (other == null)
            {
                return false;
            }
            // Format may differ as long as both channels are depth or both are not, so two color
            // formats at the same resolution can be compounded.
            return name == other.name && resolution == other.resolution && IsDepth == other.IsDepth;
        }
        /// <summary>
        /// Determines if two channels can be compounded.
        /// </summary>
        /// <param name="left"> Left channel to compound. </param>
        /// <param name="right"> Right channel to compound. </param>
        /// <returns> Whether channels are compatible. </returns>
        public static bool CanBeCompoundedWithEachOther(ChannelDescriptor left, ChannelDescriptor right)
        {
            // Two absent channels count as compatible, which lets modes without a secondary
            // channel be compounded.
            if (left == null)
            {
                return right == null;
            }

            return left.CanBeCompoundedWith(right);
        }
    }
}
