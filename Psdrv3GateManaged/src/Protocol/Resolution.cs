namespace Psdrv3GateManaged.Protocol
{
    /// <summary>
    /// The values are the wire codes sent to the device, so they must not be renumbered. The
    /// numbering is not in size order.
    /// </summary>
    public enum Resolution: ushort
    {
        /// <summary>
        /// 320x240
        /// </summary>
        QVGA = 0,

        /// <summary>
        /// 640x480
        /// </summary>
        VGA = 1,

        /// <summary>
        /// 1280x1024
        /// </summary>
        SXGA = 2,

        /// <summary>
        /// 1600x1200
        /// </summary>
        UXGA = 3,

        /// <summary>
        /// 160x120
        /// </summary>
        QQVGA = 4,

        /// <summary>
        /// 176x120
        /// </summary>
        QCIF = 5,

        /// <summary>
        /// 320x180
        /// </summary>
        _240P = 6,

        /// <summary>
        /// 352x240
        /// </summary>
        CIF = 7,

        /// <summary>
        /// 640x360
        /// </summary>
        WVGA = 8,

        /// <summary>
        /// 720x480
        /// </summary>
        _480P = 9,

        /// <summary>
        /// 800x448
        /// </summary>
        _800_448 = 10,

        /// <summary>
        /// 800x600
        /// </summary>
        SVGA = 11,

        /// <summary>
        /// 720x576
        /// </summary>
        _576P = 12,

        /// <summary>
        /// 960x720
        /// </summary>
        DV = 13,

        /// <summary>
        /// 1280x720
        /// </summary>
        _720P = 14,

        /// <summary>
        /// 1280x960
        /// </summary>
        _1280_960 = 15
    }
}
