/*
 * Drives a PlayStation Eye camera over WinUsb as a cymeRo video source. The constructor opens the
 * device, initialises the ov534 bridge in either raw Bayer or YUY2 mode, and hands the USB stream
 * to a UVCPacketScanner. Trigger starts the sensor and resets the timestamps, and Run lights the
 * LED and starts packet scanning. Each frame the scanner completes fires ov534_NewFrameReady,
 * which converts the frame into the inherited I420Data buffer and raises the base frame events
 * under SynchRoot. Stop and ReleaseUnmanagedResources shut the sensor down and close the handle.
 */
using System;
using WinUsb;

namespace PlayStationEye
{
    class PSEyeVideoSource : cymeRo.VideoSource
    {
        //The device data
        string deviceName = "PLAYSTATION Eye";
        /// <summary>
        /// True for 320x240 capture and false for 640x480; it is set once in the constructor and
        /// passed to the ov534 start calls.
        /// </summary>
        bool IsQVGA;

        /// <summary>
        /// Device interface GUID that ListAvailableDevices uses to look up device paths.
        /// </summary>
        public static readonly Guid GUID = new Guid("{4cff9941-d72f-4951-9291-03d8fc97fe30}");

        string psEyeDevicePath;
        WinUsbDevice psEyeWinUsbDevice = new WinUsbDevice();
        UVCPacketScanner uvcPacketScanner;
        ov534 ov534 = new ov534();

        public override string Name
        {
            get { return deviceName; }
        }
        /// <summary>
        /// In raw mode the four Bayer sub-planes written by ToGRBG lie one after another, so
        /// storage is half the capture width and twice the height, e.g. 640x480 becomes 320x960.
        /// </summary>
        public override int StorageWidth
        {
            get
            {
                if (ov534.IsRAW)
                    return CaptureWidth / 2;
                else
                    return CaptureWidth;
            }
        }
        public override int StorageHeight
        {
            get
            {
                if (ov534.IsRAW)
                    return CaptureHeight * 2;
                else
                    return CaptureHeight;
            }
        }

        public PSEyeVideoSource(int width, int height, int desiredFPS)
            : this(GetDevicePath(), width, height, desiredFPS)
        { }

        /// <summary>
        /// Takes the first path that ListAvailableDevices returns; a null result throws.
        /// </summary>
        static string GetDevicePath()
        {
            var list = ListAvailableDevices();
            if (list != null)
                return list[0]; 

            throw new Exception("Cannot find Play Station Eye device");
        }

        public static string[] ListAvailableDevices()
        {
            string[] list = WinUsb.DeviceManagement.FindDevicePathFromGuid(GUID);
            
            return list;
        }

        public override long DroppedFrames
        {
            get
            {
                return uvcPacketScanner.DroppedFramesCount;
            }
        }
        /// <summary>
        /// Raw Bayer carries one byte per pixel and YUY2 two, so 640x480 gives 307200 or 614400
        /// bytes.
        /// </summary>
        public override double BytesPerFrame
        {
            get
            {
                if (ov534.IsRAW)
                    return CaptureWidth * CaptureHeight;
                else
                    return CaptureWidth * CaptureHeight * 2;
            }
        }

        public override bool SupportsCalibrationMode
        {
            get { return true; }
        }

        /// <summary>
        /// Calibration mode is reported as autogain being off.
        /// </summary>
        public override bool CalibrationModeEnabled
        {
            get
            {
                return !ov534.autogain;
            }
            set
            {
                lock (SynchRoot)
                {
                    if (value)
                    {
                        // Autogain is turned off first, then the fixed manual gain and exposure
                        // are written to the sensor.
                        ov534.autogain = false;
                        ov534.gain = 0;
                        ov534.exposure = 60;
                        ov534.setautogain_77(psEyeWinUsbDevice);
                        ov534.setgain(psEyeWinUsbDevice);
                        ov534.setexposure_77(psEyeWinUsbDevice);
                    }
                    else
                    {
                        // Leaving calibration writes the default exposure and gain first and
                        // switches autogain back on last.
                        ov534.autogain = true;
                        ov534.gain = 20;
                        ov534.exposure = 120;
                        ov534.setexposure_77(psEyeWinUsbDevice);
                        ov534.setgain(psEyeWinUsbDevice);
                        ov534.setautogain_77(psEyeWinUsbDevice);
                    }
                }
            }
        }

        public PSEyeVideoSource(string devicePath, int width, int height, double desiredFPS)
            : base(width, height, desiredFPS)
        {

            // Only 640x480 and 320x240 are accepted; any other size throws before the device is
            // touched.
            if (CaptureWidth == 640 && CaptureHeight == 480)
                IsQVGA = false;
            else if (CaptureWidth == 320 && CaptureHeight == 240)
                IsQVGA = true;
            else
                throw new System.Exception(Name + " does not support selected resolution");

            psEyeDevicePath = devicePath;

            if (psEyeDevicePath == null)
                throw new System.Exception("Cannot find Play Station Eye device");


            // The handle must be open and initialised before ov534.Init sends its setup to the
            // bridge.
            psEyeWinUsbDevice.GetDeviceHandle(psEyeDevicePath);
            psEyeWinUsbDevice.InitializeDevice();


            // The desired FPS is rounded to a whole rate, e.g. 29.97 becomes 30; IsRAW is only
            // read after this call.
            ov534.Init(psEyeWinUsbDevice, (int)Math.Round(DesiredFPS), IsQVGA, cymeRo.VideoSource.PrefereRAW);


            // Fills the chroma part that follows the width*height luma plane with 128, the neutral
            // chroma value, so raw frames show as grey, since their conversion writes only the
            // luma region.
            for (int i = 0; i < width * height / 2; i++)
            {
                I420Data[width * height + i] = 128;
            }
            if (ov534.IsRAW)
            {
                // The scanner buffer holds one whole frame: width*height bytes for raw Bayer, and
                // twice that for YUY2 in the other branch.
                uvcPacketScanner = new UVCPacketScanner(psEyeWinUsbDevice, width * height);//bayer data
                BayerData = uvcPacketScanner.FrameData;
                deviceName += " (raw Bayer mode)";
            }
            else
            {
                uvcPacketScanner = new UVCPacketScanner(psEyeWinUsbDevice, width * height * 2);//yuv data
                deviceName += " (YUY2 mode)";
            }
            // The scanner raises NewFrameReady for each completed frame; capture only begins once
            // Run calls Start.
            uvcPacketScanner.NewFrameReady += new EventHandler(ov534_NewFrameReady);

        }

        object SyncRoot = new object();


        /// <summary>
        /// Splits a 2x2 GRBG mosaic into four quarter-size planes placed one after another in
        /// dstGRBGData: top-left, top-right, bottom-left and bottom-right pixels, each plane w/2 by
        /// h/2. The output fills exactly width*height bytes, the luma region of I420Data.
        /// </summary>
        unsafe static void ToGRBG(IntPtr srcBayerData, IntPtr dstGRBGData, int width, int height)
        {
            byte* pBayerData = (byte*)srcBayerData.ToPointer();
            byte* pYUVData = (byte*)dstGRBGData.ToPointer();

            int w = width;
            int h = height;

            int w2 = w / 2;
            int h2 = h / 2;


            //GRBG->IYUV

            byte* p = pBayerData;
            // p reads the even row of each row pair and q the odd row below it.
            byte* q = p + w;

            byte* o1 = pYUVData;
            byte* o2 = pYUVData + h2 * w2;
            byte* o3 = pYUVData + 2 * h2 * w2;
            byte* o4 = pYUVData + 3 * h2 * w2;

            for (int j = 0; j < h2; j++)
            {
                for (int i = 0; i < w2; i++)
                {
                    //GR
                    //BG

                    *o1 = *p++;
                    *o2 = *p++;
                    *o3 = *q++;
                    *o4 = *q++;


                    o1++;
                    o2++;
                    o3++;
                    o4++;
                }

                // Each inner pass advances p and q by w, so adding w again moves p past the odd
                // row that q already read; for w=640, p goes from row 0 to row 2 and q from row 1
                // to row 3.
                p += w;
                q += w;
            }
        }

        DateTime startTime = DateTime.MinValue;
        void ov534_NewFrameReady(object sender, EventArgs e)
        {
            lock (SynchRoot)
            {

                // Time since Trigger. Before Trigger, and after Stop, startTime is
                // DateTime.MinValue, so the value is very large.
                LastSampleTime = DateTime.Now - startTime;

                if (ov534.IsRAW)
                {
                    BayerData = uvcPacketScanner.FrameData;
                    // UnsafeAddrOfPinnedArrayElement gives raw pointers into the managed arrays,
                    // which are valid only while those arrays stay pinned.
                    ToGRBG(System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(uvcPacketScanner.FrameData, 0),
                        System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(I420Data, 0),
                             CaptureWidth,
                             CaptureHeight);
                }
                else
                {
                    zalleLixImageLib.MJPEGCompressor.YUYV422toI420(System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(uvcPacketScanner.FrameData, 0),
                        System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(I420Data, 0),
                             CaptureWidth,
                             CaptureHeight);
                }

                // Subscribers get the unconverted frame as received from the scanner, together
                // with its byte length.
                OnFrameArrived(LastSampleTime, System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(uvcPacketScanner.FrameData, 0), uvcPacketScanner.FrameData.Length);

                // Raised last, after I420Data is filled and still inside the lock;
                // VideoSourceArray stitches from I420Data on this event.
                OnFinishedProcessingFrame();
            }

        }

        /// <summary>
        /// Triggers an external sync event.
        /// Then startT timestamps are renewed.
        /// </summary>
        public override void Trigger()
        {
            lock (SyncRoot)
            {
                // Starts the sensor stream for the chosen resolution, then restarts the frame
                // count and the sample clock.
                ov534.sd_start(psEyeWinUsbDevice, IsQVGA);

                lastFrameIndex = 0;
                startTime = DateTime.Now;
            }
        }

        public override void Run()
        {
            ov534.ov534_set_led(psEyeWinUsbDevice, 1);

            uvcPacketScanner.Start();

        }
        /// <summary>
        /// psEyeWinUsbDevice is set to null after closing, so a second call, e.g. from
        /// ReleaseUnmanagedResources after an explicit Stop, skips the stop command and the close.
        /// </summary>
        public override void Stop()
        {

            lock (SyncRoot)
            {
                uvcPacketScanner.Stop();
                if (psEyeWinUsbDevice != null)
                {
                    ov534.sd_stopN(psEyeWinUsbDevice);
                    psEyeWinUsbDevice.CloseDeviceHandle();
                    psEyeWinUsbDevice = null;
                }

                lastFrameIndex = 0;
                startTime = DateTime.MinValue;
            }
        }

        protected override void ReleaseUnmanagedResources()
        {
            Stop();

            base.ReleaseUnmanagedResources();
        }

        /// <summary>
        /// VideoSourceArray calls this when its frame counter wraps; restarting startTime keeps
        /// LastSampleTime relative to the new count.
        /// </summary>
        public override void ResetFrameIndex()
        {
            base.ResetFrameIndex();
            uvcPacketScanner.ResetFrameIndex();
            startTime = DateTime.Now;
        }
    }
}
