using System.Runtime.InteropServices;

namespace Psdrv3GateManaged.Protocol
{
    /// <summary>
    /// Packed header of each part of a streamed frame, 12 bytes: the "RB" magic, the part's kind, a
    /// packet id, the part's whole length (header included) and the frame's timestamp.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FramePartHeader
    {
        public const int Size = 12;

        private const ushort ValidMagic = 0x4252;

        private readonly ushort magic;

        private readonly byte reserved;

        public readonly FramePartKind Kind;

        public readonly ushort PacketId;

        public readonly ushort Length;

        public readonly uint TimeStamp;

        public bool IsValid
        {
            get { return this.magic == ValidMagic; }
        }
    }
}
