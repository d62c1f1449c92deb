namespace cymeRo
{
    /// <summary>
    /// Stand-in for the program's resource class of short display texts, whose designer file and
    /// resources the first commit lacks. Like Strings, each text is its resource name.
    /// </summary>
    internal static class Resources
    {
        internal static string UndefinedMark => nameof(UndefinedMark);
    }
}
