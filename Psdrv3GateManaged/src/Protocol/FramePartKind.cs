/*
 * Splits a tag byte into source (high nibble) and state (low nibble); for example 0x75 & StateMask
 * gives EndOfFrame, and 0x75 & SourceMask gives Depth.
 */
using System;

namespace Psdrv3GateManaged.Protocol
{
    [Flags]
    public enum FramePartKind : byte
    {
        NewFrame = 0x01,
        CurrentFrame = 0x02,
        /// <summary>
        /// Shares bit 0x01 with NewFrame, so HasFlag(NewFrame) is also true for this value.
        /// </summary>
        EndOfFrame = 0x05,

        Depth = 0x70,
        Color = 0x80,

        StateMask = 0x0F,
        SourceMask = 0xF0,

        DepthNewFrame = Depth | NewFrame,
        DepthCurrentFramePart = Depth | CurrentFrame,
        DepthEndOfFrame = Depth | EndOfFrame,

        ColorNewFrame = Color | NewFrame,
        ColorCurrentFrame = Color | CurrentFrame,
        ColorEndOfFrame = Color | EndOfFrame,
    }
}
