/*
 * Maps the three button bytes of a standard report, which JoyConDevice joins little-endian into
 * one int, to one flag per bit; test a button with &.
 */
namespace cymeRo.JoyCon.Internals
{
    // ReSharper disable InconsistentNaming

    // Use with & operator
    [System.Flags]
    internal enum Buttons : int
    {
        /// <summary>
        /// Bits 0–7 come from report byte 3.
        /// </summary>
        Y                = 0b0000_0000_0000_0001 << 0,
        X                = 0b0000_0000_0000_0001 << 1,
        B                = 0b0000_0000_0000_0001 << 2,
        A                = 0b0000_0000_0000_0001 << 3,
        RightSR          = 0b0000_0000_0000_0001 << 4,
        RightSL          = 0b0000_0000_0000_0001 << 5,
        R                = 0b0000_0000_0000_0001 << 6,
        ZR               = 0b0000_0000_0000_0001 << 7,

        /// <summary>
        /// Bits 8–15 come from report byte 4; bit 14 has no member, so a set bit 14 shows up only
        /// as an unnamed value.
        /// </summary>
        Minus            = 0b0000_0000_0000_0001 << 8,
        Plus             = 0b0000_0000_0000_0001 << 9,
        RightStick       = 0b0000_0000_0000_0001 << 10,
        LeftStick        = 0b0000_0000_0000_0001 << 11,
        Home             = 0b0000_0000_0000_0001 << 12,
        Capture          = 0b0000_0000_0000_0001 << 13,
        ChargingGrip     = 0b0000_0000_0000_0001 << 15,

        /// <summary>
        /// Bits 16–23 come from report byte 5; nothing is read above bit 23.
        /// </summary>
        DownArrow        = 0b0000_0000_0000_0001 << 16,
        UpArrow          = 0b0000_0000_0000_0001 << 17,
        RightArrow       = 0b0000_0000_0000_0001 << 18,
        LeftArrow        = 0b0000_0000_0000_0001 << 19,
        LeftSR           = 0b0000_0000_0000_0001 << 20,
        LeftSL           = 0b0000_0000_0000_0001 << 21,
        L                = 0b0000_0000_0000_0001 << 22,
        ZL               = 0b0000_0000_0000_0001 << 23,
    }
}
