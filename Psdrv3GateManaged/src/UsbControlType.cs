namespace Psdrv3GateManaged
{
    /// <summary>
    /// Predefined request codes
    /// </summary>
    internal enum UsbControlType
    {
        /// <summary>
        /// Standard
        /// </summary>
        Standard = 0,
        
        ///<summary>
        /// Device Class
        /// </summary>
        Class = 1,
        
        /// <summary>
        /// Vendor
        /// </summary>
        Vendor
    }
}
