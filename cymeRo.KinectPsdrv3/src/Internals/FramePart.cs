/*
 * Views one raw USB chunk as a header read from its start plus a pointer to the body that follows,
 * without copying the body. The constructor gets the chunk length the reader expects, and IsValid
 * checks that the header agrees with it.
 */
using System;
using System.Runtime.InteropServices;
using Psdrv3GateManaged.Protocol;

namespace cymeRo.KinectPsdrv3.Internals
{
    #region FramePart struct

    internal struct FramePart
    {
        public readonly FramePartHeader Header;
        private readonly IntPtr pBody;
        private readonly int bodyLength;

        public static int BodyLengthToPartLength(int len)
        {
            return len + FramePartHeader.Size;
        }

        public static int PartLengthToBodyLength(int len)
        {
            return len - FramePartHeader.Size;
        }

        public FramePart(IntPtr pRaw, int expectedLength)
        {
            if (expectedLength > FramePartHeader.Size)
            {
                Header = (FramePartHeader)Marshal.PtrToStructure(pRaw, typeof(FramePartHeader));
                pBody = pRaw + FramePartHeader.Size;
                bodyLength = PartLengthToBodyLength(expectedLength);

                if (Header.IsValid)
                {
                    // An end-of-frame part may be shorter than the chunk; its header length then
                    // sets the body size, so the reader advances past only this part.
                    if (Header.Kind.IsEndOfFrame() && Header.Length < expectedLength)
                    {
                        bodyLength = PartLengthToBodyLength(Header.Length);
                    }
                }
            }
            else
            {
                Header = new FramePartHeader();
                pBody = IntPtr.Zero;
                bodyLength = 0;
            }
        }

        public IntPtr BodyPtr
        {
            get { return pBody; }
        }

        public int BodyLength
        {
            get { return bodyLength; }
        }

        public int Length
        {
            get { return BodyLengthToPartLength(bodyLength); }
        }

        public bool IsValid
        {
            get
            {
                FramePartHeader h = Header;
                if (h.IsValid)
                {
                    // Length is body plus header size, so a part that is not trimmed is valid only
                    // when its header length equals the whole chunk.
                    return (Header.Length == Length);
                }
                else
                {
                    return false;
                }
            }
        }
    }

    #endregion
}
