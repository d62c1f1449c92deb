using System.ComponentModel;
using System.Linq;

namespace ellaZa.Migration
{
    /// <summary>
    /// Represents the video format. It describes the type of video data in old .Kinect file.
    /// </summary>
    public enum VideoFormat
    {
        /// <summary>
        /// Represents the video format consisting of color frames.
        /// </summary>
        [Description("Color video")]
        Color,

        /// <summary>
        /// Represents the video format consisting of bayer raw frames.
        /// Typically, it is a video format from PS3 Eye Camera. 
        /// </summary>
        [Description("Raw video (Bayer pattern from PS3 Eye Camera)")]
        Raw,

        /// <summary>
        /// Represents the video format consisting of grey-scale frames with 11-bit depth info.
        /// Typically, it is a video format from MS Kinect Sensor.
        /// </summary>
        [Description("Depth video from MS Kinect Sensor")]
        Depth,

        /// <summary>
        /// Represents the video format consisting of grey-scale frames with 11-bit depth info plus RGB frames.
        /// Typically, it is a video format from MS Kinect Sensor.
        /// </summary>
        [Description("Depth video with RGB from MS Kinect Sensor")]
        DepthAndRgb,
    }
}
