namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// The distributed recording's messages. Their resource file is not part of the program's files, so each
    /// message is its resource name as text.
    /// </summary>
    internal static class Locale
    {
        internal static string AlreadyConnectedToSlaves => nameof(AlreadyConnectedToSlaves);
        internal static string CannotBeNegative => nameof(CannotBeNegative);
        internal static string CannotConnectInSlaveMode => nameof(CannotConnectInSlaveMode);
        internal static string CannotConnectToIncompatibleSlaves => nameof(CannotConnectToIncompatibleSlaves);
        internal static string CannotConnectToSlavesWithReason => nameof(CannotConnectToSlavesWithReason);
        internal static string CouldNotFindSlavesWithFollowingDesignations => nameof(CouldNotFindSlavesWithFollowingDesignations);
        internal static string CouldNotFindSlavesWithFollowingIds => nameof(CouldNotFindSlavesWithFollowingIds);
        internal static string KinectNotFound => nameof(KinectNotFound);
        internal static string MustSolveProblems => nameof(MustSolveProblems);
        internal static string NoSlavesSelected => nameof(NoSlavesSelected);
    }
}
