namespace cymeRo.Base.VideoSource
{
    /// <summary>
    /// Stores information about a certain model of video device.
    /// </summary>
    public class VideoDeviceModelInfo : DeviceModelInfo
    {
        /// <summary>
        /// Gets a new insance of the <see cref="VideoDeviceModelInfo"/> class.
        /// </summary>
        /// <param name="name">
        /// The display name of the video source; usually in form of &quot;Manifacturer - Model&quot;.
        /// </param>
        /// <param name="supportsColor">
        /// Whether the video source can produce color data.
        /// </param>
        /// <param name="supportsDepth">
        /// Whether the video source can produce depth data.
        /// </param>
        /// <param name="imageResourceName">
        /// The name of the video source image resource.
        /// </param>
        /// <param name="implementationNote">
        /// The implementation note, a bit of note about the status of support for the device.
        /// </param>
        public VideoDeviceModelInfo(string name, bool supportsColor, bool supportsDepth, string imageResourceName = null, string implementationNote = null, string connectionInstruction = null)
            : base(name, imageResourceName, implementationNote)
        {
            // The supported outputs are fixed at construction.
            SupportsColor = supportsColor;
            SupportsDepth = supportsDepth;
            ConnectionInstruction = connectionInstruction;
        }

        /// <summary>
        /// Gets the value indicating if the device supports color output.
        /// </summary>
        public bool SupportsColor
        {
            get;
        }

        /// <summary>
        /// Gets the value indicating if the device supports depth output.
        /// </summary>
        public bool SupportsDepth
        {
            get;
        }

        /// <summary>
        /// Description of device connection to PC
        /// </summary>
        public string ConnectionInstruction
        {
            get;
        }
    }
}
