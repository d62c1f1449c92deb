/*
 * Describes a fixed binary record of 29 signed 32-bit integers, laid out back to back so it can be
 * marshalled straight from memory into a read-only value.
 */
using System;
using System.Runtime.InteropServices;

namespace Psdrv3GateManaged.Protocol
{
    /// <summary>
    /// Sequential layout with Pack = 1 gives 116 bytes with no gaps, so field order is byte order;
    /// for example DyDyDyStart sits at offset 112.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DepthToColorProjectionInfo
    {
        public readonly Int32 DxCenter;

        public readonly Int32 Ax;

        public readonly Int32 Bx;

        public readonly Int32 Cx;

        public readonly Int32 Dx;

        public readonly Int32 DxStart;

        public readonly Int32 Ay;

        public readonly Int32 By;

        public readonly Int32 Cy;

        public readonly Int32 Dy;

        public readonly Int32 DyStart;

        public readonly Int32 DxBetaStart;

        public readonly Int32 DyBetaStart;

        public readonly Int32 RolloutBlank;

        public readonly Int32 RolloutSize;

        public readonly Int32 DxBetaInc;

        public readonly Int32 DyBetaInc;

        public readonly Int32 DxDxStart;

        public readonly Int32 DxDyStart;

        public readonly Int32 DyDxStart;

        public readonly Int32 DyDyStart;

        public readonly Int32 DxDxDxStart;

        public readonly Int32 DyDxDxStart;

        public readonly Int32 DxDxDyStart;

        public readonly Int32 DyDxDyStart;

        /// <summary>
        /// BackComp1 and BackComp2 each hold a slot in the sequence, so removing either would shift
        /// the offset of every field after it.
        /// </summary>
        public readonly Int32 BackComp1;

        public readonly Int32 DyDyDxStart;

        public readonly Int32 BackComp2;

        public readonly Int32 DyDyDyStart;
    }
}
