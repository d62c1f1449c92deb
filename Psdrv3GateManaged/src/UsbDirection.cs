namespace Psdrv3GateManaged
{
    /// <summary>
    /// Predefined endpoint directions
    /// </summary>
    internal enum UsbDirection
    {
        /// <summary>
        /// In
        /// </summary>
        In          = 0,
        /// <summary>
        /// Out
        /// </summary>
        Out
    }
}
