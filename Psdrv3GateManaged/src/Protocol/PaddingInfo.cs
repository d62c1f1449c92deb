/*
 * Packed record of three 16-bit line counts, six bytes with no gaps, filled from raw memory.
 */
using System.Runtime.InteropServices;

namespace Psdrv3GateManaged.Protocol
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PaddingInfo
    {
        public readonly ushort StartLines;

        public readonly ushort EndLines;

        public readonly ushort CroppingLines;
    }
}
