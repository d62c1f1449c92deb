/*
 * Rebuilds whole frames from a stream of frame parts in one fixed-size buffer and reports each
 * finished frame, or null for a broken one, to a callback. Each part has a kind (first, middle or
 * last) and a timestamp. A first part restarts the buffer, and a last part ends the frame. A
 * change of timestamp after a middle part also ends the pending frame. A frame is delivered only
 * when its bytes fill the buffer exactly.
 */
using System;
using Psdrv3GateManaged.Protocol;

namespace cymeRo.KinectPsdrv3.Internals
{
    #region FrameAccumulator class

    internal class FrameAccumulator
    {
        #region Fields

        private readonly Action<byte[], uint?> frameReadyCallback;
        private readonly byte[] frameData;

        private int frameDataOffset;
        private FramePartKind lastFramePartKind = FramePartKind.Last;
        private uint lastTimeStamp;

        /// <summary>
        /// The first ten reports, good or null, are dropped before any reach the callback.
        /// </summary>
        private int skipFirstFrames = 10;

        #endregion

        #region Constructor

        public FrameAccumulator(int frameSize, Action<byte[], uint?> frameReadyCallback)
        {
            frameData = new byte[frameSize];
            this.frameReadyCallback = frameReadyCallback;
        }

        #endregion

        #region Add method

        public void Add(FramePart framePart)
        {
            if (!framePart.IsValid)
            {
                // An invalid part ends the current frame at once, so it is reported as null unless
                // its bytes already fill the buffer.
                lastTimeStamp = 0;
                AppendPacket(FramePartKind.Last, IntPtr.Zero, 0);
                return;
            }

            var timeStamp = framePart.Header.TimeStamp;
            var kind = (FramePartKind)((byte)framePart.Header.Kind & 0x0F);

            if (lastTimeStamp != timeStamp)
            {
                // A new timestamp while a frame is still mid-way means its last part was lost, so
                // a synthetic last part closes it.
                if (lastFramePartKind == FramePartKind.Middle)
                {
                    AppendPacket(FramePartKind.Last, IntPtr.Zero, 0);
                }

                lastTimeStamp = timeStamp;
            }

            AppendPacket(kind, framePart.BodyPtr, framePart.BodyLength);
        }

        #endregion

        #region AppendPacket method

        private void AppendPacket(FramePartKind partKind, IntPtr portion, int length)
        {
            if (partKind == FramePartKind.First)
            {
                // A first part arriving before the previous frame ended drops that frame as null;
                // the field starts as Last so the very first part does not.
                if (lastFramePartKind != FramePartKind.Last)
                {
                    OnFrameReady(null);
                }

                frameDataOffset = 0;
            }

            if (portion != IntPtr.Zero && length > 0)
            {
                // Clamped to the room left, so surplus bytes are dropped and the frame can still
                // complete.
                var n = Math.Min(frameData.Length - frameDataOffset, length);
                if (n > 0)
                {
                    System.Runtime.InteropServices.Marshal.Copy(portion, frameData, frameDataOffset, n);
                    frameDataOffset += n;
                }
            }

            if (partKind == FramePartKind.Last)
            {
                if (frameDataOffset == frameData.Length)
                {
                    // The same array is passed for every frame, so the callback must use it before
                    // the next frame overwrites it.
                    OnFrameReady(frameData, lastTimeStamp);
                }
                else
                {
                    OnFrameReady(null);
                }

                frameDataOffset = 0;
            }

            lastFramePartKind = partKind;
        }

        private void OnFrameReady(byte[] dataOrNull, uint? timeStamp = null)
        {
            if (skipFirstFrames > 0)
            {
                skipFirstFrames--;
                return;
            }
            
            if (frameReadyCallback != null)
            {
                frameReadyCallback(dataOrNull, timeStamp);
            }
        }

        #endregion
    }

    #endregion
}
