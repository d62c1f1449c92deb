// Stand-in for DirectShowLib's filter-graph coclasses and interfaces (DirectShow interop; no registry serves it): only
// the members the files call. Without DirectShow the coclasses are not registered, so creating one fails as COM does.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public class FilterGraph
    {
        public FilterGraph() { throw NotRegistered.Error(); }
    }

    public class CaptureGraphBuilder2
    {
        public CaptureGraphBuilder2() { throw NotRegistered.Error(); }
    }

    public class SampleGrabber
    {
        public SampleGrabber() { throw NotRegistered.Error(); }
    }

    public class NullRenderer
    {
        public NullRenderer() { throw NotRegistered.Error(); }
    }

    static class NotRegistered
    {
        const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        internal static COMException Error()
        {
            return new COMException("Class not registered", REGDB_E_CLASSNOTREG);
        }
    }

    public interface IBaseFilter
    {
    }

    public interface IReferenceClock
    {
    }

    public interface IFilterGraph2
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IFilterGraph2 pfg);
        int FindInterface(Guid pCategory, Guid pType, IBaseFilter pbf, Guid riid, out object ppint);
        int RenderStream(Guid pCategory, Guid pType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
    }

    public interface IMediaControl
    {
        int Run();
        int StopWhenReady();
    }

    public interface IMediaEventEx
    {
        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);
    }

    public interface IMediaFilter
    {
        int SetSyncSource(IReferenceClock pClock);
    }

    public interface IMediaSample
    {
        int GetPointer(out IntPtr ppBuffer);
        int GetActualDataLength();
    }

    public interface ISampleGrabber
    {
        int SetOneShot(bool oneShot);
        int SetBufferSamples(bool bufferThem);
        int SetCallback(ISampleGrabberCB pCallback, int whichMethodToCallback);
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double sampleTime, IMediaSample pSample);
        int BufferCB(double sampleTime, IntPtr pBuffer, int bufferLen);
    }

    public interface ISpecifyPropertyPages
    {
        int GetPages(out DsCAUUID pPages);
    }

    public interface IAMStreamConfig
    {
        int SetFormat(AMMediaType pmt);
        int GetFormat(out AMMediaType pmt);
        int GetNumberOfCapabilities(out int piCount, out int piSize);
        int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC);
    }

    public interface IAMCameraControl
    {
        int GetRange(CameraControlProperty property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out CameraControlFlags pCapsFlags);
        int Set(CameraControlProperty property, int lValue, CameraControlFlags flags);
        int Get(CameraControlProperty property, out int lValue, out CameraControlFlags flags);
    }

    public interface IAMVideoProcAmp
    {
        int GetRange(VideoProcAmpProperty property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out VideoProcAmpFlags pCapsFlags);
        int Set(VideoProcAmpProperty property, int lValue, VideoProcAmpFlags flags);
        int Get(VideoProcAmpProperty property, out int lValue, out VideoProcAmpFlags flags);
    }

    // The values are those of the DirectShow headers (strmif.h, evcode.h).
    public enum CameraControlProperty
    {
        Pan = 0,
        Tilt,
        Roll,
        Zoom,
        Exposure,
        Iris,
        Focus
    }

    [Flags]
    public enum CameraControlFlags
    {
        None = 0x0,
        Auto = 0x0001,
        Manual = 0x0002
    }

    public enum VideoProcAmpProperty
    {
        Brightness = 0,
        Contrast,
        Hue,
        Saturation,
        Sharpness,
        Gamma,
        ColorEnable,
        WhiteBalance,
        BacklightCompensation,
        Gain
    }

    [Flags]
    public enum VideoProcAmpFlags
    {
        None = 0,
        Auto = 0x0001,
        Manual = 0x0002
    }

    public enum EventCode
    {
        DeviceLost = 0x1F
    }
}
