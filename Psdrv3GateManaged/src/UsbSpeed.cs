namespace Psdrv3GateManaged
{
    /// <summary>
    /// Speed type
    /// </summary>
    public enum UsbSpeed
    {
        /// <summary>
        /// 1.5 MBps
        /// </summary>
        Low,

        /// <summary>
        /// 12 MBps
        /// </summary>
        Full,

        /// <summary>
        /// 480 MBps
        /// </summary>
        High
    }
}
