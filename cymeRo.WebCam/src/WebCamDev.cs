/*
 * Wraps one DirectShow video capture device. Init builds a filter graph that routes the device's
 * capture pin through a sample grabber into a null renderer. StartStreaming runs that graph, so
 * each buffer reaches the caller's callback as a sample time, a pointer and a length. The same
 * source filter is queried for camera-control and video-proc-amp interfaces to read property
 * ranges and to get or set values, and its capture pin's IAMStreamConfig lists and selects
 * formats. Init must run before any mode, property or streaming call. Dispose stops streaming and
 * releases the COM objects in roughly the reverse order of their creation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using DirectShowLib;
using cytaRia;
using cymeRo.WebCam.Properties;

namespace cymeRo.WebCam
{
    /// <summary>
    /// The instance itself is handed to the sample grabber as its callback target, so the callback
    /// methods run on a DirectShow streaming thread rather than on the caller's thread.
    /// </summary>
    sealed class WebCamDev: IDisposable, ISampleGrabberCB
    {
        private const int S_OK = 0;
        private const int E_NOTIMPL = unchecked((int) 0x80004001);

        /// <summary>
        /// Every value of the enum, copied once into an array.
        /// </summary>
        public static readonly IEnumerable<CameraControlProperty> AllCameraControlProperties =
            ((CameraControlProperty[]) Enum.GetValues(typeof(CameraControlProperty))).ToArray();
        public static readonly IEnumerable<VideoProcAmpProperty> AllVideoProcAmpProperties =
            ((VideoProcAmpProperty[]) Enum.GetValues(typeof(VideoProcAmpProperty))).ToArray();

        private readonly TraceWriter trace;
        private readonly bool turnOffSyncSource;
        private readonly bool autoDisposeDevice;
        private readonly DsDevice dsDevice;
        /// <summary>
        /// Set by StartStreaming and cleared by StopStreaming. The grabber callbacks read it from
        /// the streaming thread.
        /// </summary>
        private Action<double, IntPtr, int> frameReadyCallback;

        private IFilterGraph2 filterGraph;
        private ICaptureGraphBuilder2 captureGraphBuilder;
        private IBaseFilter sourceFilter;
        /// <summary>
        /// Null when the source filter does not implement the interface. The property methods check
        /// this before using it.
        /// </summary>
        private IAMCameraControl cameraControlOrNull;
        private IAMVideoProcAmp videoProcAmpOrNull;
        private IMediaControl mediaControl;
        private IMediaEventEx mediaEvent;
        private IAMStreamConfig streamConfig;
        private ISampleGrabber sampleGrabber;
        private NullRenderer nullRenderer;

        public bool IsInitialized { get; private set; }
        public bool IsStreaming { get; private set; }
        public readonly Thread OwnerThread;

        public override string ToString()
        {
            return string.Format("{0} : {1}", dsDevice.Name, dsDevice.DevicePath);
        }

        /// <summary>
        /// Only stores the settings and creates the trace. No COM work happens until Init.
        /// </summary>
        public WebCamDev(DsDevice dsDevice, bool turnOffSyncSource, bool autoDisposeDevice = true)
        {
            this.turnOffSyncSource = turnOffSyncSource;
            this.autoDisposeDevice = autoDisposeDevice;
            OwnerThread = Thread.CurrentThread;
            trace = new TraceWriter(string.Format("{0} [Model={1} Device={2}]",
                typeof(WebCamDev).FullName, dsDevice.Name, dsDevice.DevicePath));
            trace.Information("Object creating, turnOffSyncSource = {0}, autoDisposeDevice = {1}",
                turnOffSyncSource, autoDisposeDevice);
            this.dsDevice = dsDevice;
        }

        public void Dispose()
        {
            trace.Information("Disposing");
            // Streaming is stopped first so that no callback runs while the filters below are
            // released.
            StopStreaming();
            IsInitialized = false;
            FreeComObject(ref nullRenderer);
            FreeComObject(ref sampleGrabber);
            FreeComObject(ref streamConfig);
            // These four are casts of sourceFilter or filterGraph and share their runtime callable
            // wrappers, so they are only dropped. Releasing them as well would release the graph
            // and the source more than once.
            videoProcAmpOrNull = null;
            cameraControlOrNull = null;
            mediaControl = null;
            mediaEvent = null;
            FreeComObject(ref sourceFilter);
            FreeComObject(ref captureGraphBuilder);
            FreeComObject(ref filterGraph);

            // When autoDisposeDevice is false, the DsDevice is left for the caller to dispose.
            if (autoDisposeDevice)
            {
                trace.Information("Disposing DirectShow device");
                dsDevice.Dispose();
                trace.Information("DirectShow device disposed");
            }

            trace.Information("Disposed");
        }

        /// <summary>
        /// A failed release is only traced. The reference is nulled through ref either way, so a
        /// repeated Dispose skips it.
        /// </summary>
        private void FreeComObject<T>(ref T obj) where T : class
        {
            if (obj != null)
            {
                try
                {
                    Marshal.ReleaseComObject(obj);
                }
                catch (Exception exc)
                {
                    trace.Warning(exc, "Error during releasing of COM-object");
                }
                obj = null;
            }
        }

        public void Init()
        {
            trace.Information("Initializing");
            // Creates the graph and binds the capture graph builder to it. The builder's helpers
            // below operate on this graph.
            filterGraph = (IFilterGraph2)new FilterGraph();
            captureGraphBuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
            DsError.ThrowExceptionForHR(captureGraphBuilder.SetFiltergraph(filterGraph));
            DsError.ThrowExceptionForHR(
                filterGraph.AddSourceFilterForMoniker(dsDevice.Mon, null, "Video Input Filter", out sourceFilter));

            mediaControl = (IMediaControl)filterGraph;
            mediaEvent = (IMediaEventEx)filterGraph;

            cameraControlOrNull = sourceFilter as IAMCameraControl;
            videoProcAmpOrNull = sourceFilter as IAMVideoProcAmp;

            // Finds the stream-config interface on the source's video capture pin. Every mode
            // method uses it.
            DsError.ThrowExceptionForHR(
                captureGraphBuilder.FindInterface(PinCategory.Capture, MediaType.Video, sourceFilter,
                    typeof(IAMStreamConfig).GUID, out object streamConfigObj));
            streamConfig = (IAMStreamConfig)streamConfigObj;

            sampleGrabber = (ISampleGrabber)new SampleGrabber();
            AddFilter(sampleGrabber, "Sample Grabber");
            // These calls select continuous delivery with no internal copy of samples. Callback
            // type 1 makes the grabber call BufferCB with a buffer pointer rather than SampleCB.
            DsError.ThrowExceptionForHR(sampleGrabber.SetOneShot(false));
            DsError.ThrowExceptionForHR(sampleGrabber.SetBufferSamples(false));
            DsError.ThrowExceptionForHR(sampleGrabber.SetCallback(this, 1));

            nullRenderer = new NullRenderer();
            AddFilter(nullRenderer, "Null Renderer");
            // Connects the source's capture pin to the grabber and then to the null renderer,
            // letting the builder insert any converters it needs. Frames are consumed by the
            // callback and then discarded.
            DsError.ThrowExceptionForHR(captureGraphBuilder.RenderStream(PinCategory.Capture, MediaType.Video,
                sourceFilter, (IBaseFilter)sampleGrabber, (IBaseFilter)nullRenderer));

            // With no reference clock, samples are not held until their presentation time and are
            // passed on as soon as they arrive.
            if (turnOffSyncSource)
                (filterGraph as IMediaFilter).SetSyncSource(null); // disable media sync

            IsInitialized = true;
            trace.Information("Initialized");
        }

        private void AddFilter<T>(T obj, string name) where T : class
        {
            var filter = (IBaseFilter)obj;
            DsError.ThrowExceptionForHR(filterGraph.AddFilter(filter, name));
        }

        /// <summary>
        /// Opens the device's own property pages in a modal frame. It returns false when the filter
        /// offers no pages or when either call fails.
        /// </summary>
        public bool ShowPropertiesDialog(IntPtr hwndOwner, int x, int y)
        {
            trace.Information("ShowPropertiesDialog: prepare");
            if (!(sourceFilter is ISpecifyPropertyPages specifyPropertyPages))
                return false;

            int hr = specifyPropertyPages.GetPages(out DsCAUUID caGuid);
            if (hr != S_OK)
                return false;

            hr = OleCreatePropertyFrame(hwndOwner, (uint) x, (uint) y, dsDevice.Name, 1, new object[] {sourceFilter},
                caGuid.cElems, caGuid.pElems, Guid.Empty, 0, IntPtr.Zero);
            trace.Information("ShowPropertiesDialog: done with hr = {0}", hr);
            return hr == S_OK;
        }

        [DllImport("oleaut32.dll", CharSet = CharSet.Auto)]
        private static extern int OleCreatePropertyFrame(IntPtr hwndOwner, uint x, uint y,
        [MarshalAs(UnmanagedType.LPWStr)]string caption,
        uint objectCount,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown)] object[] lplpUnk,
        int cPages, IntPtr pageClsID, Guid lcid, uint dwReserved, IntPtr lpvReserved );

        #region Camera control properties

        /// <summary>
        /// Returns default when the device lacks the interface: every field is zero and both
        /// Support flags are false, so IsSupported is false.
        /// </summary>
        public PropertyInfo GetPropertyInfo(CameraControlProperty prop)
        {
            trace.Information("GetPropertyInfo for {0}", prop);
            PropertyInfo propInfo;
            if (cameraControlOrNull == null)
            {
                trace.Information("cameraControlOrNull is null");
                return default;
            }

            int hr = cameraControlOrNull.GetRange(prop,
                out propInfo.Min, out propInfo.Max, out propInfo.Step, out propInfo.DefaultValue,
                out CameraControlFlags flags);
            trace.Information("cameraControlOrNull.GetRange returns hr={0}", hr);
            propInfo.SupportAuto = (flags & CameraControlFlags.Auto) != 0;
            // Manual use also requires a non-empty range and a positive Step. Because
            // ValidateValue checks SupportManual first, this keeps its modulo from dividing by
            // zero.
            propInfo.SupportManual = ((flags & CameraControlFlags.Manual) != 0) && propInfo.Min <= propInfo.Max && propInfo.Step > 0;

            trace.Information("PropertyInfo = {0}", propInfo);
            return propInfo;
        }

        public PropertyInfo GetPropertyInfo(VideoProcAmpProperty prop)
        {
            trace.Information("GetPropertyInfo for {0}", prop);
            PropertyInfo propInfo;
            if (videoProcAmpOrNull == null)
            {
                trace.Information("videoProcAmpOrNull is null");
                return default;
            }

            int hr = videoProcAmpOrNull.GetRange(prop,
                out propInfo.Min, out propInfo.Max, out propInfo.Step, out propInfo.DefaultValue,
                out VideoProcAmpFlags flags);
            trace.Information("videoProcAmpOrNull.GetRange returns hr={0}", hr);
            propInfo.SupportAuto = (flags & VideoProcAmpFlags.Auto) != 0;
            propInfo.SupportManual = ((flags & VideoProcAmpFlags.Manual) != 0) && propInfo.Min <= propInfo.Max && propInfo.Step > 0;

            trace.Information("PropertyInfo = {0}", propInfo);
            return propInfo;
        }

        /// <summary>
        /// Throws NotSupportedException when the interface is missing. The "NoThrow" and "Try"
        /// methods therefore still throw in that case; only a failing HRESULT becomes false.
        /// </summary>
        private void CheckThatCameraControlPropertiesAreSupported(CameraControlProperty prop)
        {
            if (cameraControlOrNull == null)
                throw new NotSupportedException($"Property '{prop}' is not supported by '{dsDevice.Name}'");
        }

        public bool SetPropertyValueNoThrow(CameraControlProperty prop, PropertyValue value)
        {
            trace.Information("SetPropertyValue: prop={0} value={1}", prop, value);
            CheckThatCameraControlPropertiesAreSupported(prop);
            // Auto and Manual are exclusive here. Value is passed along even in auto mode.
            CameraControlFlags flags = value.IsAuto ? CameraControlFlags.Auto : CameraControlFlags.Manual;
            int hr = cameraControlOrNull.Set(prop, value.Value, flags);
            if (hr != S_OK)
            {
                trace.Warning("Error during setting of prop {0} to value {1}: hr={2} message={3}", prop, value, hr, DsError.GetErrorText(hr));
            }
            return hr == S_OK;
        }

        public bool TryGetPropertyValue(CameraControlProperty prop, out PropertyValue value)
        {
            trace.Information("GetPropertyValue: prop={0}", prop);
            CheckThatCameraControlPropertiesAreSupported(prop);
            // IsAuto comes from the Auto flag bit, and Value is the device's current setting.
            int hr = cameraControlOrNull.Get(prop, out var propValue, out var flags);
            if (hr != S_OK)
            {
                trace.Warning("Error during getting of prop {0}: hr={1} message={2}", prop, hr, DsError.GetErrorText(hr));
                value = default;
                return false;
            }

            trace.Information("GetPropertyValue: prop={0} value={1} flags={2}", prop, propValue, flags);
            value = new PropertyValue()
            {
                Value = propValue,
                IsAuto = (flags & CameraControlFlags.Auto) != 0
            };
            return true;
        }

        #endregion

        #region Video proc amp properties

        public bool SetPropertyValueNoThrow(VideoProcAmpProperty prop, PropertyValue value)
        {
            trace.Information("SetPropertyValue: prop={0} value={1}", prop, value);
            CheckThatVideoProcAmpPropertiesAreSupported(prop);
            VideoProcAmpFlags flags = value.IsAuto ? VideoProcAmpFlags.Auto : VideoProcAmpFlags.Manual;
            int hr = videoProcAmpOrNull.Set(prop, value.Value, flags);
            if (hr != S_OK)
            {
                trace.Warning("Error during setting of prop {0} to value {1}: hr={2} message={3}", prop, value, hr, DsError.GetErrorText(hr));
            }
            return hr == S_OK;
        }

        private void CheckThatVideoProcAmpPropertiesAreSupported(VideoProcAmpProperty prop)
        {
            if (videoProcAmpOrNull == null)
                throw new NotSupportedException($"Property '{prop}' is not supported by '{dsDevice.Name}'");
        }

        public bool TryGetPropertyValue(VideoProcAmpProperty prop, out PropertyValue value)
        {
            trace.Information("GetPropertyValue: prop={0}", prop);
            CheckThatVideoProcAmpPropertiesAreSupported(prop);
            int hr = videoProcAmpOrNull.Get(prop, out var propValue, out var flags);
            if (hr != S_OK)
            {
                trace.Warning("Error during getting of prop {0}: hr={1} message={2}", prop, hr, DsError.GetErrorText(hr));
                value = default;
                return false;
            }

            trace.Information("GetPropertyValue: prop={0} value={1} flags={2}", prop, propValue, flags);
            value = new PropertyValue
            {
                Value = propValue,
                IsAuto = (flags & VideoProcAmpFlags.Auto) != 0
            };
            return true;
        }

        #endregion
        
        #region Info structs

        public struct PropertyInfo
        {
            public int Min;
            public int Max;
            public int Step;
            public int DefaultValue;
            public bool SupportManual;
            public bool SupportAuto;

            public bool IsSupported => SupportManual || SupportAuto;

            /// <summary>
            /// Null asks for auto mode, while a number must lie in range and on the step grid.
            /// Example: Min=-10, Max=10, Step=5 accepts 0 because (0+10)%5 is 0, but rejects 3
            /// because 13%5 is 3.
            /// </summary>
            public bool ValidateValue(int? value)
            {
                if (value != null)
                {
                    if (!SupportManual)
                        return false;
                    return Min <= value.Value && value.Value <= Max && (value.Value - Min) % Step == 0;
                }
                else
                    return SupportAuto;
            }

            public override string ToString()
            {
                return string.Format("Min={0} Max={1} Step={2} Manual={3} Auto={4}", Min, Max, Step, SupportManual, SupportAuto);
            }
        }

        public struct PropertyValue
        {
            public int Value;
            public bool IsAuto;

            public override string ToString()
            {
                return string.Format("Value={0} IsAuto={1}", Value, IsAuto);
            }
        }

        /// <summary>
        /// AvgTimePerFrame is in 100-nanosecond units, as in VideoInfoHeader, so 333333 means about
        /// 30 frames per second.
        /// </summary>
        public struct ModeInfo
        {
            public long AvgTimePerFrame;
            public int Width;
            public int Height;
            public short BitCount;
            public int FrameSizeInBytes;
            public Guid SubType;

            public override string ToString()
            {
                return string.Format("AvgTimePerFrame={0} Width={1} Height={2} BitCount={3} FrameSizeInBytes={4} SubType={5}",
                    AvgTimePerFrame, Width, Height, BitCount, FrameSizeInBytes, SubType);
            }
        }

        #endregion

        #region Media event

        /// <summary>
        /// Polls without waiting (timeout 0) and returns false when nothing is queued or GetEvent
        /// fails. eventCode stays 0 if the graph was never built.
        /// </summary>
        public bool TryGetMediaEvent(out EventCode eventCode)
        {
            eventCode = 0;
            if (mediaEvent == null)
                return false;
            int hr = mediaEvent.GetEvent(out eventCode, out var param1, out var param2, 0);
            return hr == S_OK;
        }

        #endregion

        #region Stream configuration

        /// <summary>
        /// Collects every capability that MediaToModeInfo can convert and silently skips the rest.
        /// The lambda always returns true, so enumeration never stops early.
        /// </summary>
        public IEnumerable<ModeInfo> GetSupportedModes()
        {
            trace.Information("GetSupportedModes");
            var res = new List<ModeInfo>();
            ForAllSupportedModes(media => {
                var info = MediaToModeInfo(media);
                if (info != null)
                {
                    trace.Information("- mode {0}", info);
                    res.Add(info.Value);
                }

                return true;
            });
            return res;
        }

        public ModeInfo? GetCurrentMode()
        {
            trace.Information("GetCurrentMode");
            // GetFormat allocates the media type, so it must be freed even if the conversion
            // throws.
            DsError.ThrowExceptionForHR(streamConfig.GetFormat(out var media));
            try
            {
                var res = MediaToModeInfo(media);
                trace.Information("GetCurrentMode: res={0}", res);
                return res;
            }
            finally
            {
                DsUtils.FreeAMMediaType(media);
            }
        }

        /// <summary>
        /// Takes the first capability with the same subtype and overwrites its size, frame time and
        /// bit count with the requested values. SetFormat then lets the device accept or reject
        /// that combination.
        /// </summary>
        public void SetCurrentMode(ModeInfo modeInfo)
        {
            trace.Information("SetCurrentMode: modeInfo={0}", modeInfo);

            bool found = false;
            ForAllSupportedModes(media =>
            {
                var info = MediaToModeInfo(media);
                if (info != null && info.Value.SubType == modeInfo.SubType)
                {
                    var videoInfo = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
                    videoInfo.AvgTimePerFrame = modeInfo.AvgTimePerFrame;

                    videoInfo.SrcRect = new DsRect { right = modeInfo.Width, bottom = modeInfo.Height };
                    videoInfo.TargetRect = new DsRect { right = modeInfo.Width, bottom = modeInfo.Height };

                    videoInfo.BmiHeader.BitCount = modeInfo.BitCount;
                    videoInfo.BmiHeader.Height = modeInfo.Height;
                    videoInfo.BmiHeader.ImageSize = modeInfo.FrameSizeInBytes;
                    videoInfo.BmiHeader.Width = modeInfo.Width;
                    // Bits per second are computed from bytes per frame and frame time: 614400
                    // bytes at 333333 gives 614400*8*10^7/333333, about 147.5 million. The long
                    // arithmetic keeps the product from overflowing int, and an AvgTimePerFrame of
                    // 0 throws DivideByZeroException.
                    videoInfo.BitRate = (int)((modeInfo.FrameSizeInBytes * 8L) * 10000000L / modeInfo.AvgTimePerFrame);

                    // Writes the edited header back into the format block owned by media, which
                    // ForAllSupportedModes frees after the callback returns.
                    Marshal.StructureToPtr(videoInfo, media.formatPtr, false);
                    media.sampleSize = modeInfo.FrameSizeInBytes;
                    DsError.ThrowExceptionForHR(streamConfig.SetFormat(media));
                    found = true;
                    // Returning false stops the enumeration after the first match.
                    return false;
                }

                return true;
            });

            // Also thrown when the capability struct size is not the video one, because
            // ForAllSupportedModes then enumerates nothing.
            if (!found)
                throw new NotSupportedException(string.Format(Resources.ModeIsNotSupported, modeInfo, dsDevice.Name));
        }

        /// <summary>
        /// Returns null unless the format block is exactly a VideoInfoHeader of the video major
        /// type, so formats of any other size are ignored.
        /// </summary>
        private ModeInfo? MediaToModeInfo(AMMediaType media)
        {
            if (media.formatPtr == IntPtr.Zero || media.formatSize != Marshal.SizeOf(typeof(VideoInfoHeader)) ||
                media.majorType != MediaType.Video)
                return null;

            var prop = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
            // Abs is applied because a bitmap header may carry a negative height for top-down
            // images.
            return new ModeInfo
            {
                AvgTimePerFrame = prop.AvgTimePerFrame,
                Width = Math.Abs(prop.BmiHeader.Width),
                Height = Math.Abs(prop.BmiHeader.Height),
                BitCount = prop.BmiHeader.BitCount,
                FrameSizeInBytes = prop.BmiHeader.ImageSize,
                SubType = media.subType
            };
        }

        /// <summary>
        /// Calls action for each capability in index order until it returns false. The media type
        /// and caps buffer are freed right after each call, so action must not keep media. If the
        /// reported struct size differs from VideoStreamConfigCaps, nothing is enumerated.
        /// </summary>
        private void ForAllSupportedModes(Func<AMMediaType, bool> action)
        {
            DsError.ThrowExceptionForHR(streamConfig.GetNumberOfCapabilities(out var count, out var size));
            var capSize = Marshal.SizeOf(typeof(VideoStreamConfigCaps));
            if (size == capSize)
            {
                for (var i = 0; i < count; i++)
                {
                    // Receives the VideoStreamConfigCaps for index i. Its contents are not read
                    // here.
                    var ptrCaps = Marshal.AllocHGlobal(capSize);
                    try
                    {
                        DsError.ThrowExceptionForHR(streamConfig.GetStreamCaps(i, out var media, ptrCaps));
                        try
                        {
                            if (!action(media))
                                break;
                        }
                        finally
                        {
                            DsUtils.FreeAMMediaType(media);
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(ptrCaps);
                    }
                }
            }
        }

        #endregion

        #region Streaming

        /// <summary>
        /// The callback is stored before Run because frames may arrive as soon as the graph starts.
        /// On failure it is cleared and the exception rethrown, which leaves IsStreaming false.
        /// </summary>
        public void StartStreaming(Action<double, IntPtr, int> frameReadyCallback)
        {
            this.frameReadyCallback = frameReadyCallback;
            trace.Information("StartStreaming()");
            try
            {
                DsError.ThrowExceptionForHR(mediaControl.Run());
            }
            catch (Exception)
            {
                this.frameReadyCallback = null;
                throw;
            }
            IsStreaming = true;
        }

        /// <summary>
        /// Touches the graph only while streaming, but always clears the callback so later grabber
        /// calls do nothing. A failing HRESULT is only traced.
        /// </summary>
        public void StopStreaming()
        {
            if (IsStreaming && mediaControl != null)
            {
                trace.Information("StopWhenReady()");
                int hr = mediaControl.StopWhenReady();
                if (hr != S_OK)
                {
                    trace.Warning("Error in StopWhenReady() call: hr={0} message={1}", hr, DsError.GetErrorText(hr));
                }
            }
            IsStreaming = false;
            frameReadyCallback = null;
        }

        /// <summary>
        /// Passes the sample's buffer on when it is non-empty, then releases the sample's wrapper.
        /// It always reports S_OK.
        /// </summary>
        int ISampleGrabberCB.SampleCB(double sampleTime, IMediaSample mediaSample)
        {
            IntPtr pBuffer;
            if (mediaSample.GetPointer(out pBuffer) == S_OK)
            {
                var bufferLen = mediaSample.GetActualDataLength();
                if (bufferLen > 0)
                {
                    // The ?. operator reads the field once, so StopStreaming clearing it
                    // concurrently cannot cause a NullReferenceException here.
                    frameReadyCallback?.Invoke(sampleTime, pBuffer, bufferLen);
                }
            }

            FreeComObject(ref mediaSample);
            return S_OK;
        }

        /// <summary>
        /// The callback the grabber was set to use. bufferPtr belongs to the grabber and is only
        /// valid during this call, so the consumer must copy the data before returning.
        /// </summary>
        int ISampleGrabberCB.BufferCB(double sampleTime, IntPtr bufferPtr, int bufferLen)
        {
            frameReadyCallback?.Invoke(sampleTime, bufferPtr, bufferLen);
            return S_OK;
        }

        #endregion
    }
}
