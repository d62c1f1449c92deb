using System;
using System.Threading;
using Psdrv3GateManaged;
using Psdrv3GateManaged.Protocol;

namespace cymeRo.KinectPsdrv3.Internals
{
    #region Camera class

    internal class Camera : IDisposable
    {
        public const ushort FPS = 30;

        private const ushort COLOR_END_POINT_ID = 0x0081;
        private const ushort DEPTH_END_POINT_ID = 0x0082;

        private const int COLOR_COMMAND_ID = 0x05;
        private const int DEPTH_COMMAND_ID = 0x06;

        private static readonly UsbInterface kinectForXboxUsbInterface = new UsbInterface(0, 0);
        private static readonly UsbInterface kinectForWindowsUsbInterface = new UsbInterface(0, 1);

        private readonly UsbDevice usbDevice;
        public readonly DeviceDescriptor Descriptor;
        private UsbEndPoint usbColorEndPoint;
        private UsbEndPoint usbDepthEndPoint;
        
        private DepthConverter depthConverter;
        private DepthToColorMapper depthToColorMapper;

        private StreamManager depthStreamManager;
        private byte[] depthBuffer;

        private StreamManager colorStreamManager;

        public static DeviceDescriptor[] Enumerate()
        {
            return DeviceDescriptor.Enumerate(DeviceDescriptor.PID_CAMERA_XBOX, DeviceDescriptor.PID_CAMERA_WIN);
        }

        public Camera(DeviceDescriptor descr)
        {
            Descriptor = descr;
            usbDevice = new UsbDevice(descr.ConnectionString);
            usbDevice.Interface = descr.Edition.IsForWidows() ? kinectForWindowsUsbInterface : kinectForXboxUsbInterface;
        }

        public void Dispose()
        {
            if (!usbDevice.IsDisposed)
            {
                Helpers.CallNoThrow(() => IsDepthEnabled = false);
                Helpers.CallNoThrow(() => IsColorEnabled = false);
                Helpers.CallNoThrow(() => CloseEndPointIfNeeded(ref usbColorEndPoint));
                Helpers.CallNoThrow(() => CloseEndPointIfNeeded(ref usbDepthEndPoint));

                usbDevice.Dispose();
            }
        }

        private static void CloseEndPointIfNeeded(ref UsbEndPoint endPoint)
        {
            if (endPoint != null)
            {
                endPoint.Dispose();
                endPoint = null;
            }
        }

        public void Init(bool fullResolution)
        {
            var resolution = fullResolution ? Resolution.R640_480 : Resolution.R320_240;
            var streamKind = fullResolution ? StreamKind.DepthVga : StreamKind.DepthQvga;
            
#           if !KINECT_SDK_20
            if (!IsInitialized)
            {
                InitCamera();
                Thread.Sleep(50);

                StartColorStream();
                StartDepthStream();
                Thread.Sleep(50);

                InitCamera();

                var constShift = CameraCommand.FetchConstShift(usbDevice, resolution, FPS);
                var zeroPlaneInfo = CameraCommand.FetchZeroPlaneInfo(usbDevice);
                depthConverter = new DepthConverter(constShift, zeroPlaneInfo);

                var depthToColorProjectionInfo = CameraCommand.FetchDepthToColorProjectionInfo(usbDevice, Resolution.R640_480, FPS, true);
                depthToColorMapper = new DepthToColorMapper(zeroPlaneInfo, depthToColorProjectionInfo);

                usbDepthEndPoint = usbDevice.OpenEndPoint(DEPTH_END_POINT_ID);
                usbColorEndPoint = usbDevice.OpenEndPoint(COLOR_END_POINT_ID);

                colorStreamManager = new StreamManager(StreamKind.ColorVga, usbColorEndPoint, StartColorStream, StopColorStream, OnFrameReady);
            }
            else
            {
                depthConverter = new DepthConverter(CameraCommand.FetchConstShift(usbDevice, resolution, FPS), CameraCommand.FetchZeroPlaneInfo(usbDevice));
            }
#           endif
            
            SetCameraRegister(19, (int)resolution);

            depthStreamManager = new StreamManager(streamKind, usbDepthEndPoint, StartDepthStream, StopDepthStream, OnFrameReady);
            depthBuffer = new byte[streamKind.TotalPixels() * 2];
        }

        private void SetCameraRegister(ushort registerId, int registerValue)
        {
            CameraCommand.WriteRegister(usbDevice, registerId, (ushort)registerValue);
        }

        private void InitCamera()
        {
           StopColorStream();
           Thread.Sleep(50);

           StopDepthStream();
           Thread.Sleep(50);

           SetCameraRegister(12, 0);
           SetCameraRegister(13, 1);
           SetCameraRegister(71, 0);
           SetCameraRegister(18, 3);
           
           SetCameraRegister(19, 1);

           SetCameraRegister(22, 1);
           SetCameraRegister(23, 0);
           SetCameraRegister(261, 0);
           SetCameraRegister(14, 30);
           SetCameraRegister(20, 30);

           Thread.Sleep(50);
        }

        public bool IsInitialized
        {
            get { return usbColorEndPoint != null && usbDepthEndPoint != null; }
        }

        public DepthToColorMapper DepthToColorMapper
        {
            get { return depthToColorMapper; }
        }

        public bool IsDepthEnabled
        {
            get { return depthStreamManager.IsEnabled; }
            set { depthStreamManager.IsEnabled = value; }
        }

        public bool IsColorEnabled
        {
            get { return colorStreamManager.IsEnabled; }
            set { colorStreamManager.IsEnabled = value; }
        }

        private void StopDepthStream()
        {
            SetCameraRegister(DEPTH_COMMAND_ID, 0);
        }

        private void StartDepthStream()
        {
            SetCameraRegister(DEPTH_COMMAND_ID, 2);
        }

        private void StopColorStream()
        {
            SetCameraRegister(COLOR_COMMAND_ID, 0);
        }

        private void StartColorStream()
        {
            SetCameraRegister(COLOR_COMMAND_ID, 1);
        }

        private void OnFrameReady(byte[] dataOrNull, StreamKind kind, long? frameNumber)
        {
#           if !KINECT_SDK_20
            if (kind.IsDepth())
            {
                var handler = DepthFrameReady;
                if (handler != null)
                {
                    byte[] bufOrNull = null;
                    if (dataOrNull != null)
                    {
                        bufOrNull = depthBuffer;
                        depthConverter.Convert11BitRawDepthMapTo16BitMm(dataOrNull, bufOrNull);
                    }

                    handler(this, new FrameReadyEventArgs(bufOrNull, kind, frameNumber));
                }
            }
            else
#           endif
            {
                var handler = ColorFrameReady;
                if (handler != null)
                {
                    handler(this, new FrameReadyEventArgs(dataOrNull, kind, frameNumber));
                }
            }
        }

        public event EventHandler<FrameReadyEventArgs> ColorFrameReady;

#       if !KINECT_SDK_20
        public event EventHandler<FrameReadyEventArgs> DepthFrameReady;
#       endif
    }

    #endregion
}
