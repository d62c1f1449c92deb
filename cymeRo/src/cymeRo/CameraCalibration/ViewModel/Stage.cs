namespace cymeRo.CameraCalibration.ViewModel
{
    /// <summary>
    /// Represents a stage of calibration process.
    /// </summary>
    internal enum Stage
    {
        /// <summary>
        /// Pattern board looking for.
        /// </summary>
        Pattern,
        /// <summary>
        /// Camera calibration.
        /// </summary>
        Calibration,
        /// <summary>
        /// Results of calibration.
        /// </summary>
        Result
    }
}
