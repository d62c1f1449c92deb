namespace Views
{
    /// <summary>
    /// Represents results of some calibration data evaluation.
    /// </summary>
    internal enum QualityGrade
    {
        /// <summary>
        /// The values are spaced a hundred apart, so a higher number always means a better grade
        /// and grades can be compared with &lt; and &gt;.
        /// </summary>
        Perfect = 300,
        Good = 200,
        Failed = 100
    }
}
