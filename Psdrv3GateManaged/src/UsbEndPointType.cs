namespace Psdrv3GateManaged
{
    /// <summary>
    /// Predefined endpoint types
    /// </summary>
    internal enum UsbEndPointType
    {
        /// <summary>
        /// Bulk
        /// </summary>
        Bulk        = 0,
        /// <summary>
        /// Isohronous
        /// </summary>
        Isohronous,
        /// <summary>
        /// Interrupt
        /// </summary>
        Interrupt
    }
}
