namespace cymeRo
{
    /// <summary>
    /// Stand-in for the program's resource class of the camera-calibration module's texts and ribbon-tab resource
    /// names, whose designer file and resources the first commit lacks. As with Strings, each text is its resource
    /// name.
    /// </summary>
    internal static class R
    {
        internal static class CameraCalibration
        {
            internal static string RibbonTab_Pattern => nameof(RibbonTab_Pattern);

            internal static string RibbonTab_Calibration => nameof(RibbonTab_Calibration);

            internal static string RibbonTab_Result => nameof(RibbonTab_Result);

            internal static string ToggleFrame_NoVideoIsOpen => nameof(ToggleFrame_NoVideoIsOpen);

            internal static string ToggleFrame_CannotToggleDuringPlayback => nameof(ToggleFrame_CannotToggleDuringPlayback);
        }
    }
}
