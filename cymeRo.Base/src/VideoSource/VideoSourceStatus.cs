namespace cymeRo.Base.VideoSource
{
    /// <summary>
    /// Usual order is Ready, then Initialized after Init, then Streaming after StartStreaming.
    /// Error can be reached from any state and is explained by ErrorMessage.
    /// </summary>
    public enum VideoSourceStatus
    {
        /// <summary>
        /// The value is not specified.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The consumer object was created.
        /// </summary>
        Ready,
        /// <summary>
        /// The consumer object was initialized or reinitialized.
        /// </summary>
        Initialized,
        /// <summary>
        /// Camera is (or--for future--will be soon) streaming and calling back into the object.
        /// </summary>
        Streaming,
        /// <summary>
        /// Camera is in faulted state.
        /// </summary>
        Error,
    }
}
