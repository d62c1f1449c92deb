namespace ellaZa.Migration
{
    /// <summary>
    /// The state of <see cref="VideoConverter"/>.
    /// </summary>
    public enum VideoConverterState
    {
        /// <summary>
        /// Indicates that video file being converted is accumulating background.
        /// </summary>
        AccumulatingBackground,
        /// <summary>
        /// Indicates that video file being converted is writing frame.
        /// </summary>
        WritingFrames,
        /// <summary>
        /// Indicates that video file being converted is closed.
        /// </summary>
        Closed,
    }
}
