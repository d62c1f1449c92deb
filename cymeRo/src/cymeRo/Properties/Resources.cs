namespace cymeRo.Properties
{
    /// <summary>
    /// Stand-in for the program's resource class (Properties/Resources), whose designer file and resources the
    /// first commit lacks; only the texts of the remote-control pipe. Like the hidden-string loader's stand-in,
    /// which gives a string's id, each text is its resource name.
    /// </summary>
    internal static class Resources
    {
        internal static string PipeExceptionErrorInAction => nameof(PipeExceptionErrorInAction);

        internal static string PipeExceptionMultipleErrors => nameof(PipeExceptionMultipleErrors);

        internal static string PipeExceptionNoActionFieldFound => nameof(PipeExceptionNoActionFieldFound);

        internal static string PipeExceptionOnDeserialize => nameof(PipeExceptionOnDeserialize);

        internal static string PipeExceptionOnDeserializeResponse => nameof(PipeExceptionOnDeserializeResponse);

        internal static string PipeExceptionSeeTheLogsForDetails => nameof(PipeExceptionSeeTheLogsForDetails);

        internal static string PipeExceptionServerIsBusy => nameof(PipeExceptionServerIsBusy);

        internal static string TheCommunicationToTheClientHasBeenTerminated => nameof(TheCommunicationToTheClientHasBeenTerminated);

        internal static string TheCommunicationToTheClientHasBeenTerminated0 => nameof(TheCommunicationToTheClientHasBeenTerminated0);

        internal static string UnableToEstablishTheCommunicationToTheClient => nameof(UnableToEstablishTheCommunicationToTheClient);
    }
}
