/*
 * Event data for a buffer of sound samples. The constructor stores the buffer, its length and the
 * SoundMode, then scans the samples to compute left and right peak levels as fractions of full
 * scale. Samples are read as 16-bit integers, with stereo frames holding left then right.
 */
using System;

namespace cymeRo.Base.SoundSource
{
    public sealed class SoundDataReadyArgs : EventArgs
    {
        #region data fields

        public readonly byte[] Data;

        public readonly int DataLength;

        public readonly float LeftPeakLevel;

        public readonly float RightPeakLevel;

        public readonly SoundMode Mode;

        #endregion

        #region constructors

        public SoundDataReadyArgs(byte[] data, int dataLength, SoundMode mode)
        {
            this.Data = data;
            this.DataLength = dataLength;
            this.Mode = mode;
            this.CalcPeakLevels(out this.LeftPeakLevel, out this.RightPeakLevel);
        }

        #endregion

        #region implementation

        /// <summary>
        /// Magnitude of the most negative 16-bit sample, so -32768 maps to 1.0 and 16384 to 0.5.
        /// </summary>
        private const float MAX_CHANNEL_VALUE = 32768;

        private void CalcPeakLevels(out float leftPeakLevel, out float rightPeakLevel)
        {
            leftPeakLevel = rightPeakLevel = 0;

            // The end is the last offset at which a whole frame (BytesPerChannel times the integer
            // value of Channels) still fits. With DataLength 0, the end is negative, the loop
            // never runs and both peaks stay 0.
            for (int i = 0, end = this.DataLength - this.Mode.BytesPerChannel * (int)this.Mode.Channels; i <= end;)
            {
                var value = BitConverter.ToInt16(this.Data, i);
                leftPeakLevel = Math.Max(leftPeakLevel, Math.Abs(value / MAX_CHANNEL_VALUE));
                i += this.Mode.BytesPerChannel;

                if (this.Mode.Channels == SoundChannels.Stereo)
                {
                    value = BitConverter.ToInt16(this.Data, i);
                    rightPeakLevel = Math.Max(rightPeakLevel, Math.Abs(value / MAX_CHANNEL_VALUE));
                    i += this.Mode.BytesPerChannel;
                }
            }

            // Mono data has a single channel, so its peak is reported for both sides.
            if (this.Mode.Channels == SoundChannels.Mono)
                rightPeakLevel = leftPeakLevel;
        }

        #endregion
    }
}
