/*
 * Decodes the high nibble of report byte 2: level in bits 1–3, charging in bit 0.
 */
namespace cymeRo.JoyCon.Internals
{
    // Use with & operator
    [System.Flags]
    internal enum BatteryStatus : byte
    {
        Full     = 0b1000,
        Medium   = 0b0110,
        Low      = 0b0100,
        Critical = 0b0010,
        Empty    = 0b0000,

        Charging = 0b0001,
    }
}
