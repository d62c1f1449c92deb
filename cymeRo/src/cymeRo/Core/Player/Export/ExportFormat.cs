namespace cymeRo.Core.Player.Export
{
    /// <summary>
    /// File formats to which recording data can be exported.
    /// </summary>
    enum ExportFormat
    {
        /// <summary>
        /// AVI video files.
        /// </summary>
        [ExportFormatInfo(Title = "AVI Video Files", Extensions = "avi")]
        Avi,
        /// <summary>
        /// WAV sound files.
        /// </summary>
        [ExportFormatInfo(Title = "WAV Sound Files", Extensions = "wav")]
        Wave,
        /// <summary>
        /// PNG image files (depth values).
        /// </summary>
        [ExportFormatInfo(Title = "PNG Image Files", Extensions = "png")]
        DepthPng
    }
}
