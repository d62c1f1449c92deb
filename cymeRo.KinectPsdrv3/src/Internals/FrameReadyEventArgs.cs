/*
 * Carries one delivered frame's bytes, its width and height taken from the stream kind, and an
 * optional frame number.
 */
using System;

namespace cymeRo.KinectPsdrv3.Internals
{
    #region FrameReadyEventArgs class

    internal class FrameReadyEventArgs : EventArgs
    {
        public readonly byte[] DataOrNull;
        public readonly int Width;
        public readonly int Height;
        public readonly long? FrameNumber;

        /// <summary>
        /// True for a null or empty buffer, which is how dropped or incomplete frames are passed
        /// on.
        /// </summary>
        public bool IsBadFrame
        {
            get { return (DataOrNull == null || DataOrNull.Length == 0); }
        }

        internal FrameReadyEventArgs(byte[] dataOrNull, StreamKind kind, long? frameNumber)
        {
            DataOrNull = dataOrNull;
            Width = kind.Width();
            Height = kind.Height();
            FrameNumber = frameNumber;
        }
    }

    #endregion
}
