namespace cymeRo
{
    /// <summary>
    /// Stand-in for the program's resource class of dialog texts, whose designer file and resources
    /// the first commit lacks. Like the hidden-string loader's stand-in, which gives a string's id,
    /// each text is its resource name.
    /// </summary>
    internal static class Strings
    {
        internal static string STITLE_Confirmation => nameof(STITLE_Confirmation);

        internal static string PromptStopConverting => nameof(PromptStopConverting);

        internal static string BTN_StopAndExit => nameof(BTN_StopAndExit);

        internal static string BTN_WaitAndExit => nameof(BTN_WaitAndExit);

        internal static string RecorderWindow_UpdateProviderStatusUnknown => nameof(RecorderWindow_UpdateProviderStatusUnknown);

        internal static string RecorderWindow_UpdateProviderStatusPrefix => nameof(RecorderWindow_UpdateProviderStatusPrefix);
    }
}
