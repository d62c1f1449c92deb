using System;
using Psdrv3GateManaged;

namespace cymeRo.KinectPsdrv3.Internals
{
    #region Motor class

    internal class Motor : IDisposable
    {
        private readonly UsbDevice usbDevice;
        public readonly DeviceDescriptor Descriptor;

        public static DeviceDescriptor[] Enumerate()
        {
            return DeviceDescriptor.Enumerate(DeviceDescriptor.PID_MOTOR_XBOX, DeviceDescriptor.PID_MOTOR_WIN);
        }

        public Motor(DeviceDescriptor descr)
        {
            Descriptor = descr;
            usbDevice = new UsbDevice(descr.ConnectionString);
        }

        public void Dispose()
        {
#           if !KINECT_SDK_20
            if (!usbDevice.IsDisposed)
            {
                Helpers.CallNoThrow(() => this.LedColor = LedColor.BlinkGreen);
                usbDevice.Dispose();
            }
#           endif
        }

        public void Init()
        {
            var data = new byte[] { 0x1 };
            usbDevice.SendControlMsg(0x10, 0, data);
        }

        public LedColor LedColor
        {
            get { return ledColor; }
            set
            {
                var data = new byte[0];
                usbDevice.SendControlMsg(0x06, (byte)value, data);
                ledColor = value;
            }
        }

        public int MotorPosition
        {
            get
            {
                var data = new byte[10];
                var count = usbDevice.ReceiveControlMsg(0x32, 0x0, data);
                if (count == data.Length)
                {
                    int x = data[8];

                    if (x > 128)
                        x -= 255;

                    return x / 2;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                var data = new byte[0];
                int x = value * 2;
                if (x < 0)
                    x += 255;

                usbDevice.SendControlMsg(0x31, (byte)x, data);
            }
        }

        private LedColor ledColor = LedColor.BlinkGreen;
    }

    #endregion
}
