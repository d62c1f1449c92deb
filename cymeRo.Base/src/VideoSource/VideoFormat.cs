namespace cymeRo.Base.VideoSource
{
    /// <summary>
    /// Represents formats of video frames produced by video sources.
    /// </summary>
    public enum VideoFormat
    {
        /// <summary>
        /// Invalid frame type or format was not specified.
        /// </summary>
        Unknown,

        /// <summary>
        /// Frame is a depth frame.
        /// </summary>
        Depth,

        /// <summary>
        /// The Bitmap formats differ only in byte order, blue first or red first, so swapping them
        /// exchanges the colour channels.
        /// </summary>
        BitmapBgr24,
        BitmapRgb24,
        Jpeg,
        /// <summary>
        /// Raw sensor mosaics named by their 2x2 pattern; they need demosaicing before display.
        /// </summary>
        BayerRggb,
        BayerGrbg,
        /// <summary>
        /// Yuyv is packed 4:2:2, while I420 stores its planes separately with chroma at quarter
        /// resolution.
        /// </summary>
        Yuyv,
        I420,
    }
}
