namespace cymeRo.Core.Rendering
{
    /// <summary>
    /// View angles on angular rate.
    /// </summary>
    public enum GyroViewKind
    {
        /// <summary>
        /// Sensor horizontally placed, points to the user.
        /// </summary>
        Front,
        /// <summary>
        /// Sensor horizontally placed, points up.
        /// </summary>
        Top,
        /// <summary>
        /// Sensor vertically placed, points to the presenter.
        /// </summary>
        Right
    }
}
