namespace cymeRo.Core.Player
{
    /// <summary>
    /// Format of sound column at player data panel.
    /// </summary>
    enum SoundFormat
    {
        /// <summary>
        /// Wave files.
        /// </summary>
        Wave
    }
}
