namespace cymeRo
{
    /// <summary>
    /// Stand-in for the program's resource class of the calibration results' texts, whose designer file and resources
    /// the first commit lacks. As with Strings, each text is its resource name.
    /// </summary>
    internal static class Text
    {
        internal static string MailStatisticsOptionErrorNotCalculated => nameof(MailStatisticsOptionErrorNotCalculated);

        internal static string ScaleBetween0AndBetween10 => nameof(ScaleBetween0AndBetween10);

        internal static string SelectCalibrationDataFileToSaveTo => nameof(SelectCalibrationDataFileToSaveTo);

        internal static string FileHandleFailed => nameof(FileHandleFailed);
    }
}
