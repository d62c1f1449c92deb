// Stand-in for DirectShowLib's DsDevice and the category GUIDs (DirectShow interop; no registry serves it): only the
// members the files call. It reports what a machine without DirectShow reports: no capture device is registered.
using System;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public class DsDevice : IDisposable
    {
        public IMoniker Mon { get; private set; }

        public string Name { get; private set; }

        public string DevicePath { get; private set; }

        /// <summary>
        /// Without the DirectShow system device enumerator no category holds a device.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid filterCategory)
        {
            return new DsDevice[0];
        }

        public void Dispose()
        {
            Mon = null;
            Name = null;
        }
    }

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("FB6C4281-0353-11D1-905F-0000C0CC16BA");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
    }

    public static class MediaSubType
    {
        public static readonly Guid I420 = new Guid("30323449-0000-0010-8000-00AA00389B71");
        public static readonly Guid MJPG = new Guid("47504A4D-0000-0010-8000-00AA00389B71");
        public static readonly Guid RGB24 = new Guid("E436EB7D-524F-11CE-9F53-0020AF0BA770");
        public static readonly Guid YUY2 = new Guid("32595559-0000-0010-8000-00AA00389B71");
        public static readonly Guid YUYV = new Guid("56595559-0000-0010-8000-00AA00389B71");
    }
}
