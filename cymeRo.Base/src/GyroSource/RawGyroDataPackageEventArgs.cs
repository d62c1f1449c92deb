/*
 * Event data for one raw gyro data package: a timestamp, a byte array and a separate length value,
 * all stored as given to the constructor.
 */
using System;

namespace cymeRo.Base.GyroSource
{
    public class RawGyroDataPackageEventArgs : EventArgs
    {
        #region data fields

        public readonly TimeSpan TimeStamp;

        public readonly byte[] Data;

        public readonly int DataLength;

        #endregion

        #region constructors

        public RawGyroDataPackageEventArgs(TimeSpan timeStamp, byte[] data, int length)
        {
            this.TimeStamp = timeStamp;
            this.Data = data;
            this.DataLength = length;
        }

        #endregion
    }
}
