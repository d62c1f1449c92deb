/*
 * One decoded 0x30 report: battery, buttons and three IMU samples; its timestamp is the newest
 * sample's.
 */
using System;

namespace cymeRo.JoyCon.Internals
{
    internal struct StandardReport
    {
        public BatteryStatus BatteryStatus;

        public Buttons Buttons;

        public TimeSpan TimeStamp => AccGyroData3.TimeStamp;

        public AccGyroData AccGyroData1;
        public AccGyroData AccGyroData2;
        public AccGyroData AccGyroData3;
    }
}
