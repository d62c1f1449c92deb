/*
 * Splits the bytes from a USB read thread into frame parts, feeds them to a FrameAccumulator sized
 * for one frame, and forwards each finished frame with its stream kind and a frame number derived
 * from its timestamp. Part, portion and frame lengths are fixed per kind in the constructor.
 */
using System;
using Psdrv3GateManaged;

namespace cymeRo.KinectPsdrv3.Internals
{
    #region StreamReader class

    internal class StreamReader
    {
        private const int DEPTH_FRAME_PART_LENGTH = 1760;
        private const int COLOR_FRAME_PART_LENGTH = 1920;

        public readonly int ParallelPortionsCount = 8;
        public readonly int FramePartsInPortion = 80;
        public readonly int FramePartLength;
        public readonly int FrameLength;
        public readonly int PortionLength;
        public readonly int FramePartBodyLength;
        public readonly StreamKind Kind;

        private readonly Action<byte[], StreamKind, long?> frameReadyCallback;
        private readonly UsbReadCallback readThreadCallback;
        private readonly FrameAccumulator acc;
        private readonly uint timestampStep;
        private uint? firstTimestamp;

        public StreamReader(StreamKind kind, Action<byte[], StreamKind, long?> frameReadyCallback)
        {
            Kind = kind;
            this.frameReadyCallback = frameReadyCallback;
            timestampStep = GetTimestampStep(kind);
            FrameLength = kind.TotalPixels();
            FramePartLength = COLOR_FRAME_PART_LENGTH;
            if (kind.IsDepth())
            {
                // Depth pixels are packed at 11 bits, so a frame is 11/8 of the pixel count: VGA
                // gives 307200 * 11 / 8 = 422400 bytes, while color keeps one byte per pixel.
                FrameLength = FrameLength * 11 / 8;
                FramePartLength = DEPTH_FRAME_PART_LENGTH;
            }
            // Bytes per USB read, e.g. 1760 * 80 = 140800 for depth.
            PortionLength = FramePartLength * FramePartsInPortion;
            FramePartBodyLength = FramePart.PartLengthToBodyLength(FramePartLength);
            acc = new FrameAccumulator(FrameLength, OnFrameReady);
            readThreadCallback = OnRead;
        }

        private static uint GetTimestampStep(StreamKind kind)
        {
            switch (kind)
            {
                case StreamKind.ColorVga:
                    return 2000287;
                case StreamKind.DepthVga:
                    return 2002155;
                default:
                    // Kinds other than ColorVga and DepthVga throw here, so constructing a reader
                    // for them fails.
                    throw new NotSupportedException("Stream kind " + kind + " is not supported here");
            }
        }

        public UsbReadCallback ReadThreadCallback
        {
            get { return readThreadCallback; }
        }

        private bool OnRead(IntPtr pBuffer, int size, IntPtr pCallbackData)
        {
            if (pBuffer != IntPtr.Zero && size > 0)
            {
                var offset = 0;
                while (offset < size)
                {
                    var length = Math.Min(size - offset, FramePartLength);

                    var part = new FramePart(pBuffer + offset, length);
                    // A valid part advances by its own length, which is shorter for a trimmed
                    // end-of-frame part; an invalid one skips the whole chunk.
                    offset += (part.IsValid ? part.Length : length);

                    acc.Add(part);
                }
            }
            return true;
        }

        private void OnFrameReady(byte[] dataOrNull, uint? timestamp)
        {
            long? frameNumberOrNull = null;
            if (timestamp != null)
            {
                // The first timestamp, or any not later than the stored base, becomes the new
                // base, so that frame is numbered 0.
                if (firstTimestamp == null || firstTimestamp.Value >= timestamp.Value)
                {
                    firstTimestamp = timestamp;
                }

                // Whole timestamp steps since the base: for color, 4001000 past the base gives
                // 4001000 / 2000287 = 2; null timestamps give a null number.
                frameNumberOrNull = ((timestamp.Value - firstTimestamp.Value) / timestampStep);
            }

            if (frameReadyCallback != null)
            {
                frameReadyCallback(dataOrNull, Kind, frameNumberOrNull);
            }
        }
    }

    #endregion
}
