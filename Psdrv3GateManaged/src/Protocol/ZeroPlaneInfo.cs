/*
 * Packed record of four 32-bit floats, sixteen bytes in field order, read-only once marshalled
 * from memory.
 */
using System.Runtime.InteropServices;

namespace Psdrv3GateManaged.Protocol
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ZeroPlaneInfo
    {
        public readonly float DcmosEmitterDist;

        public readonly float DcmosRcmosDist;

        public readonly float ReferenceDistance;

        public readonly float ReferencePixelSize;
    }
}
