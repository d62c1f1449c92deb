/*
 * Runs one camera in its own DirectShow graph. The device source is set to the requested size and
 * frame rate, then connected through a sample grabber that demands RGB24 into a null renderer, and
 * each delivered buffer arrives in BufferCB. BufferCB keeps a sliding window of sample times to
 * measure the frame period, records the latest sample time and passes the buffer to the
 * overridable OnNewFrame. Exposure and the image-adjustment properties wrap the source filter's
 * camera-control and proc-amp interfaces. Run starts capture, and Dispose stops it before
 * releasing the graph.
 */
using System;
using System.Collections.Generic;
using DirectShowLib;
using System.Runtime.InteropServices;

namespace cymeRo
{
    class LiveVideo : ISampleGrabberCB, IDisposable
    {
        /// <summary>
        /// DirectShow reference time counts 100 ns units, like TimeSpan ticks, which gives
        /// 10,000,000 per second.
        /// </summary>
        protected const long TIME_UNITS_PER_SECOND = 10000000L;

        /// <summary>
        /// Recent sample times in seconds, capped at twice desiredFPS entries, used to average the
        /// frame period.
        /// </summary>
        private Queue<Double> sampleTimes = new Queue<Double>();
        private int desiredFPS;

        private IMediaControl mediaControl;
        private IMediaEventEx mediaEventEx;

        private IFilterGraph2 filterGraph2;
        private ICaptureGraphBuilder2 icgb2;
        private ISampleGrabber sampGrabber;
        private IBaseFilter sourceFilter;
        /// <summary>
        /// Second source, set only by TestCompression.
        /// </summary>
        private IBaseFilter sourceFilter1;

        public int Width { get; protected set; }
        public int Height { get; protected set; }
        
        /// <summary>
        /// Frame period in 100 ns units, as negotiated on the grabber's input connection.
        /// </summary>
        protected long timeUnitsPerFrame;

        /// <summary>
        /// Measured from BufferCB timestamps; it stays at its default until at least three frames
        /// have arrived.
        /// </summary>
        public TimeSpan AvarageTimePerFrame { get; protected set; }
        public TimeSpan TimePerFrame { get; protected set; }
        public TimeSpan SampleTime { get; protected set; }

        private DsDevice dsDevice;

        public string Name { get { return dsDevice.Name; } }

        // Actual FPS = 1 / AvarageTimePerFrame.TotalSeconds

        public LiveVideo(DsDevice device, int desiredWidth, int desiredHeight, int fps)
        {
            desiredFPS = fps;
            dsDevice = device;

            filterGraph2 = (IFilterGraph2)new FilterGraph();
            icgb2 = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();

            int hr;
            hr = icgb2.SetFiltergraph((IGraphBuilder)filterGraph2);
            DsError.ThrowExceptionForHR(hr);

            // Adds the capture device to this camera's own graph, created from its moniker.
            hr = filterGraph2.AddSourceFilterForMoniker(dsDevice.Mon, null,
                "Video Input Filter", out sourceFilter);
            DsError.ThrowExceptionForHR(hr);

            // Requesting RGB24 video makes the grabber accept only that format, so the graph
            // builder inserts a converter when the camera delivers something else, and every
            // buffer reaching BufferCB uses three bytes per pixel.
            sampGrabber = (ISampleGrabber)new SampleGrabber();
            AMMediaType sampleGrabberType = new AMMediaType();
            sampleGrabberType.majorType = MediaType.Video;
            sampleGrabberType.subType = MediaSubType.RGB24;
            sampleGrabberType.formatType = FormatType.VideoInfo;
            hr = sampGrabber.SetMediaType(sampleGrabberType);
            DsError.ThrowExceptionForHR(hr);
            DsUtils.FreeAMMediaType(sampleGrabberType);
            sampleGrabberType = null;

            // Callback mode 1 selects BufferCB, which receives a pointer to the sample's data;
            // SampleCB is not called in this mode.
            hr = sampGrabber.SetCallback(this, 1);
            DsError.ThrowExceptionForHR(hr);

            hr = filterGraph2.AddFilter((IBaseFilter)sampGrabber, "SampleGrabber");
            DsError.ThrowExceptionForHR(hr);

            // The null renderer ends the stream without displaying it, so frames are seen only
            // through the grabber callback.
            IBaseFilter nullRenderer = (IBaseFilter)new NullRenderer();
            hr = filterGraph2.AddFilter(nullRenderer, "Null Renderer");
            DsError.ThrowExceptionForHR(hr);

            // The format must be set while the capture pin is still unconnected, so this comes
            // before RenderStream.
            SetConfigParms(icgb2, sourceFilter, fps, desiredWidth, desiredHeight);
            
            CameraControl = sourceFilter as IAMCameraControl;
            VideoProcAmp = sourceFilter as IAMVideoProcAmp;

            Exposure = new SingleCameraControlProperty(CameraControlProperty.Exposure, this);

            Gain = new SingleVideoProcAmpProperty(VideoProcAmpProperty.Gain, this);
            Brightness = new SingleVideoProcAmpProperty(VideoProcAmpProperty.Brightness, this);
            Contrast = new SingleVideoProcAmpProperty(VideoProcAmpProperty.Contrast, this);
            WhiteBalance = new SingleVideoProcAmpProperty(VideoProcAmpProperty.WhiteBalance, this);

            // Connects the source's capture pin through the grabber to the null renderer, adding
            // intermediate filters where needed.
            hr = icgb2.RenderStream(PinCategory.Capture, MediaType.Video, sourceFilter, (IBaseFilter)sampGrabber, nullRenderer);
            DsError.ThrowExceptionForHR(hr);

            mediaControl = filterGraph2 as IMediaControl;
            mediaEventEx = filterGraph2 as IMediaEventEx;
            
            // Reads the negotiated format, which exists only once RenderStream has connected the
            // grabber.
            GetTimePerFrame();
        }

        /// <summary>
        /// Builds a recording branch: two compressors taken from the enumerated compressor list, an
        /// AVI mux writing to a file, and this camera plus the second video input device, each
        /// rendered through its own compressor into that mux.
        /// </summary>
        private void TestCompression(int desiredWidth, int desiredHeight, int fps)
        {
            int hr;
            DsDevice[] compressorDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoCompressorCategory);
            IBaseFilter compressorFilter = CreateCompressor(compressorDevices[4]);
            hr = filterGraph2.AddFilter(compressorFilter, "Compressor");
            DsError.ThrowExceptionForHR(hr);

            IBaseFilter compressorFilter2 = CreateCompressor(compressorDevices[3]);
            hr = filterGraph2.AddFilter(compressorFilter2, "Compressor");
            DsError.ThrowExceptionForHR(hr);

            string AviPath = @"C:\Users\recuser\Documents\VideoRecorderTest\v2\test.avi";
            IBaseFilter aviMuxFilter;
            IFileSinkFilter fileSinkFilter;
            hr = icgb2.SetOutputFileName(MediaSubType.Avi, AviPath, out aviMuxFilter, out fileSinkFilter);
            DsError.ThrowExceptionForHR(hr);
            hr = icgb2.RenderStream(PinCategory.Capture, MediaType.Video, sourceFilter, compressorFilter, aviMuxFilter);
            DsError.ThrowExceptionForHR(hr);

            hr = filterGraph2.AddSourceFilterForMoniker(DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice)[1].Mon, null,
                "Video Input Filter", out sourceFilter1);
            DsError.ThrowExceptionForHR(hr);
            SetConfigParms(icgb2, sourceFilter1, fps, desiredWidth, desiredHeight);
            hr = icgb2.RenderStream(PinCategory.Capture, MediaType.Video, sourceFilter1, compressorFilter2, aviMuxFilter);
            DsError.ThrowExceptionForHR(hr);
        }
        /// <summary>
        /// Creates a compressor filter from its moniker and sets quality 0.1 on its first output
        /// pin, on the IAMVideoCompression scale from 0 to 1; the cast throws InvalidCastException
        /// when the pin lacks that interface.
        /// </summary>
        private IBaseFilter CreateCompressor(DsDevice compressorDevice)
        {
            IBaseFilter retval = null;

            object o;
            Guid iid = typeof(IBaseFilter).GUID;
            compressorDevice.Mon.BindToObject(null, null, ref iid, out o);
            retval = (IBaseFilter)o;

            IPin pin = DsFindPin.ByDirection(retval, PinDirection.Output, 0);

            IAMVideoCompression comp = (IAMVideoCompression)pin;
            comp.put_Quality(0.1);
            
            return retval;
        }

        /// <summary>
        /// Width, Height and TimePerFrame come from the grabber's connected media type, so they
        /// reflect what the camera accepted rather than what was requested.
        /// </summary>
        private void GetTimePerFrame()
        {
            AMMediaType mt = new AMMediaType();
            int hr = sampGrabber.GetConnectedMediaType(mt);
            DsError.ThrowExceptionForHR(hr);

            // Grab the size info
            if (mt.formatType != FormatType.VideoInfo || mt.formatPtr == IntPtr.Zero)
                throw new NotSupportedException("Unknown Grabber Media Format");

            VideoInfoHeader videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(mt.formatPtr, typeof(VideoInfoHeader));
            Width = videoInfoHeader.BmiHeader.Width;
            Height = videoInfoHeader.BmiHeader.Height;

            timeUnitsPerFrame = videoInfoHeader.AvgTimePerFrame;

            DsUtils.FreeAMMediaType(mt);
            mt = null;

            // Multiplying and dividing by the same constant leaves timeUnitsPerFrame unchanged,
            // and those units already match TimeSpan ticks: 333,333 units give about 33.3 ms.
            TimePerFrame = new TimeSpan(TIME_UNITS_PER_SECOND * timeUnitsPerFrame / TIME_UNITS_PER_SECOND);
        }


        /// <summary>
        /// Reads the capture pin's current format, overwrites the frame period, width and height,
        /// and writes it back with SetFormat, which throws through ThrowExceptionForHR when the
        /// device rejects the combination. Example: frameRate 30 gives 10,000,000 / 30 = 333,333
        /// units; frameRate 0 throws DivideByZeroException.
        /// </summary>
        private void SetConfigParms(ICaptureGraphBuilder2 capGraph, IBaseFilter capFilter, int frameRate, int width, int height)
        {
            int hr;
            Object o;
            hr = capGraph.FindInterface(PinCategory.Capture, MediaType.Video,
                capFilter, typeof(IAMStreamConfig).GUID, out o);
                        
            AMMediaType media;
            IAMStreamConfig videoStreamConfig = o as IAMStreamConfig;

            try
            {
                DsError.ThrowExceptionForHR(hr);
                if (videoStreamConfig == null)
                    throw new Exception("Failed to get IAMStreamConfig");

                hr = videoStreamConfig.GetFormat(out media);
                DsError.ThrowExceptionForHR(hr);

                VideoInfoHeader v = new VideoInfoHeader();
                // The existing header is copied into v first, so fields not overwritten below keep
                // the device's values.
                Marshal.PtrToStructure(media.formatPtr, v);
                v.AvgTimePerFrame = TIME_UNITS_PER_SECOND / frameRate;
                v.BmiHeader.Width = width;
                v.BmiHeader.Height = height;
                // false because the block holds plain data, so nothing is destroyed before it is
                // overwritten.
                Marshal.StructureToPtr(v, media.formatPtr, false);
                
                hr = videoStreamConfig.SetFormat(media);
                DsError.ThrowExceptionForHR(hr);
                DsUtils.FreeAMMediaType(media);
                media = null;

                // Camera Parameters
                IAMVideoProcAmp videoProcAmp = capFilter as IAMVideoProcAmp;
                
                int min;
                int max;
                int steppingDelta;
                int defaultValue;
                VideoProcAmpFlags capsFlags;
                
                // When the filter exposes proc-amp control, gain is forced to the top of its
                // reported range in manual mode; the other values from GetRange are not used.
                if (videoProcAmp != null)
                {
                    videoProcAmp.GetRange(VideoProcAmpProperty.Gain, out min, out max, out steppingDelta, out defaultValue, out capsFlags);
                    videoProcAmp.Set(VideoProcAmpProperty.Gain, max, VideoProcAmpFlags.Manual);
                }
            }
            finally
            {
                // Runs on every path, including when a failed HRESULT throws.
                Marshal.ReleaseComObject(videoStreamConfig);
            }
        }

        public void Run()
        {
            int hr = mediaControl.Run();
            DsError.ThrowExceptionForHR(hr);
        }

        public void Stop()
        {
            int hr = mediaControl.Stop();
            DsError.ThrowExceptionForHR(hr);
        }
        /// <summary>
        /// Hook for subclasses, called from BufferCB after the timing values have been updated; the
        /// frame pointer is valid only during the call.
        /// </summary>
        protected virtual void OnNewFrame(IntPtr pBuffer, int bufferLen)
        {
            return;
        }
        /// <summary>
        /// Example: at desiredFPS 30 the window holds up to 60 times; if the oldest kept time is
        /// 10.000 s and the newest 11.967 s, the period is 1.967 / 59, about 33.3 ms. Dequeueing
        /// happens before averaging, so Peek returns the oldest time still kept.
        /// </summary>
        public int BufferCB(double sampleTime, IntPtr pBuffer, int bufferLen)
        {
            sampleTimes.Enqueue(sampleTime);
            if (sampleTimes.Count > desiredFPS * 2)
            {
                sampleTimes.Dequeue();
            }
            // Needs at least three samples, so the first two frames leave AvarageTimePerFrame
            // unchanged.
            if (sampleTimes.Count > 2) {
                double t1 = sampleTimes.Peek();
                double dif = sampleTime - t1;
                double avgSecond = dif / (sampleTimes.Count - 1);
                AvarageTimePerFrame = TimeSpan.FromSeconds(avgSecond);
            }

            SampleTime = TimeSpan.FromSeconds(sampleTime);
            OnNewFrame(pBuffer, bufferLen);
            return 0;
        }

        /// <summary>
        /// Required by ISampleGrabberCB; it returns 0 and does nothing.
        /// </summary>
        public int SampleCB(double sampleTime, IMediaSample pSample)
        {
            return 0;
        }

        /// <summary>
        /// Stops the graph before releasing it, so no callback arrives during the release.
        /// </summary>
        public void Dispose()
        {
            Stop();
            Marshal.ReleaseComObject(filterGraph2);
            Marshal.ReleaseComObject(icgb2);
        }

        #region Properties

        /// <summary>
        /// Null when the source filter does not implement the interface, because they are obtained
        /// with as.
        /// </summary>
        public IAMCameraControl CameraControl { get; protected set; }
        public IAMVideoProcAmp VideoProcAmp { get; protected set; }

        /// <summary>
        /// Registered properties keyed by their Id; the indexer throws KeyNotFoundException for an
        /// Id that was never added, and Add throws ArgumentException for a duplicate Id.
        /// </summary>
        private Dictionary<CameraControlProperty, SingleCameraControlProperty> cameraControlPropertiesDictionary = new Dictionary<CameraControlProperty, SingleCameraControlProperty>();
        public SingleCameraControlProperty this[CameraControlProperty property]
        {
            get { return cameraControlPropertiesDictionary[property]; }
        }
        public void Add(SingleCameraControlProperty property)
        {
            cameraControlPropertiesDictionary.Add(property.Id, property);
        }

        /// <summary>
        /// Same lookup scheme as above, for proc-amp properties.
        /// </summary>
        private Dictionary<VideoProcAmpProperty, SingleVideoProcAmpProperty> procAmpPropertiesDictionary = new Dictionary<VideoProcAmpProperty, SingleVideoProcAmpProperty>();
        public SingleVideoProcAmpProperty this[VideoProcAmpProperty property]
        {
            get { return procAmpPropertiesDictionary[property]; }
        }
        public void Add(SingleVideoProcAmpProperty property)
        {
            procAmpPropertiesDictionary.Add(property.Id, property);
        }

        public SingleCameraControlProperty Exposure { get; protected set; }

        public SingleVideoProcAmpProperty Gain { get; protected set; }
        public SingleVideoProcAmpProperty Brightness { get; protected set; }
        public SingleVideoProcAmpProperty Contrast { get; protected set; }
        public SingleVideoProcAmpProperty WhiteBalance { get; protected set; }
        #endregion
    }
}
