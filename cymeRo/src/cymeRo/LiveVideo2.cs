/*
 * Adds one camera's capture branch to a filter graph owned by the caller and receives its frames
 * through a sample-grabber callback. The constructor adds the device's source filter, an
 * RGB24-only sample grabber calling back into this object, and a null renderer. It then sets the
 * requested size and rate on the capture pin, renders from the capture pin through the grabber to
 * the renderer, and reads back the negotiated format. Each frame enters BufferCB, which updates a
 * rolling frame-interval average, the sample time and a frame counter before passing the raw
 * buffer to the overridable OnNewFrame.
 */
using System;
using DirectShowLib;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows;
using System.Runtime.InteropServices;

namespace cymeRo
{
    /// <summary>
    /// Configures a device to stream data into a pre-existing filter graph.
    /// Note, that the caller (Form1.cs) is tasked with the cleanup
    /// (stop the graph, release COM objects)
    /// </summary>
    class LiveVideo2 : ISampleGrabberCB, IDisposable
    {
        public int Width { get; protected set; }
        public int Height { get; protected set; }
        /// <summary>
        /// Set by BufferCB from the rolling window of sample times; it stays zero until at least
        /// three frames have arrived.
        /// </summary>
        public TimeSpan AvarageTimePerFrame { get; protected set; }
        /// <summary>
        /// Reciprocal of the measured interval; for example 0.04 s gives 25. Zero before any
        /// measurement.
        /// </summary>
        public double ActualFPS
        {
            get
            {
                if (AvarageTimePerFrame.TotalSeconds > 0)
                {
                    return 1 / AvarageTimePerFrame.TotalSeconds;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Timestamps, in seconds, of the most recent frames; capped at four times the requested
        /// fps.
        /// </summary>
        private Queue<double> sampleTimes = new Queue<double>();

        /// <summary>
        /// DirectShow reference time counts 100 ns units, the same unit as TimeSpan ticks.
        /// </summary>
        protected const long TIME_UNITS_PER_SECOND = 10000000;
        public TimeSpan TimePerFrame { get; protected set; }
        protected long timeUnitsPerFrame;

        public TimeSpan SampleTime { get; protected set; }

        public string Name
        {
            get
            {
                return dsDevice.Name;
            }
        }
        public IAMCameraControl CameraControl { get; protected set; }
        public IAMVideoProcAmp VideoProcAmp { get; protected set; }

        /// <summary>
        /// Indexer to get the camera control properties by the Directshow Id
        /// (to test if a certain capability is supported)
        /// </summary>
        public SingleCameraControlProperty this[CameraControlProperty property]
        {
            get
            {
                // Dictionary lookup throws KeyNotFoundException for a property that was never
                // added.
                return cameraControlPropertiesDictionary[property];
            }
        }
        /// <summary>
        /// Adds a Property to the collection of CameraControl Properties (should only
        /// be called from within the extended class)
        /// </summary>
        /// <param name="property">Property to add</param>
        public void Add(SingleCameraControlProperty property)
        {
            // Dictionary.Add throws ArgumentException if a property with the same Id is already
            // present; the same holds for the VideoProcAmp overload.
            this.cameraControlPropertiesDictionary.Add(property.Id, property);
        }

        /// <summary>
        /// Indexer to get the WDM VideoProcAmp properties by the Directshow Id
        /// (to test if a certain capability is supported)
        /// </summary>
        public SingleVideoProcAmpProperty this[VideoProcAmpProperty property]
        {
            get
            {
                return procAmpPropertiesDictionary[property];
            }
        }
        /// <summary>
        /// Adds a Property to the collection of Video Procamp Properties (should only
        /// be called from within the extended class)
        /// </summary>
        /// <param name="property">Property to add</param>
        public void Add(SingleVideoProcAmpProperty property)
        {
            this.procAmpPropertiesDictionary.Add(property.Id, property);
        }

        public SingleCameraControlProperty Exposure { get; protected set; }
        public SingleVideoProcAmpProperty Gain { get; protected set; }
        public SingleVideoProcAmpProperty Brightness { get; protected set; }
        public SingleVideoProcAmpProperty Contrast { get; protected set; }
        public SingleVideoProcAmpProperty WhiteBalance { get; protected set; }

        private Dictionary<CameraControlProperty, SingleCameraControlProperty> cameraControlPropertiesDictionary = 
            new Dictionary<CameraControlProperty, SingleCameraControlProperty>();
        private Dictionary<VideoProcAmpProperty, SingleVideoProcAmpProperty> procAmpPropertiesDictionary =
            new Dictionary<VideoProcAmpProperty, SingleVideoProcAmpProperty>();

        private DsDevice dsDevice;
        private IFilterGraph2 filterGraph2;
        private ICaptureGraphBuilder2 icgb2;
        private ISampleGrabber sampGrabber;
        private IBaseFilter sourceFilter;
        private IBaseFilter compressorFilter;

        /// <summary>
        /// Order matters: the format must be set on the capture pin before RenderStream connects
        /// it, and the negotiated size can only be read from the grabber after that. Any failing
        /// HRESULT becomes an exception, and the filters added before it stay in the caller's
        /// graph.
        /// </summary>
        public LiveVideo2(DsDevice device, IFilterGraph2 filterGraph2, ICaptureGraphBuilder2 icgb2,
            DsDevice compressorDevice, IBaseFilter aviMuxFilter, int desiredWidth, int desiredHeight, int fps)
        {
            this.desiredFPS = fps;

            this.dsDevice = device;
            this.filterGraph2 = filterGraph2;
            this.icgb2 = icgb2;
            int hr = 0;
            
            hr = filterGraph2.AddSourceFilterForMoniker(
                this.dsDevice.Mon,
                null, "Video Input Filter",
                out this.sourceFilter);

            DsError.ThrowExceptionForHR(hr);

            // Only major type, subtype and format type are set, so the grabber accepts RGB24 video
            // of any size; frames reach it as 3 bytes per pixel.
            this.sampGrabber = (ISampleGrabber)new SampleGrabber();
            AMMediaType media = new AMMediaType();
            media.majorType = MediaType.Video;
            media.subType = MediaSubType.RGB24;
            media.formatType = FormatType.VideoInfo;
            hr = this.sampGrabber.SetMediaType(media);
            DsError.ThrowExceptionForHR(hr);
            DsUtils.FreeAMMediaType(media);
            media = null;

            // Mode 1 selects BufferCB, which receives a pointer to the frame bytes, instead of
            // SampleCB.
            hr = this.sampGrabber.SetCallback(this, 1);
            DsError.ThrowExceptionForHR(hr);

            hr = this.filterGraph2.AddFilter((IBaseFilter)this.sampGrabber, "SampleGrabber");
            DsError.ThrowExceptionForHR(hr);

            // The null renderer ends the branch, so the graph can run without showing a video
            // window.
            IBaseFilter nullRenderer = (IBaseFilter)new NullRenderer();

            hr = this.filterGraph2.AddFilter(nullRenderer, "Null Renderer");
            DsError.ThrowExceptionForHR(hr);

            SetConfigParms(this.icgb2, this.sourceFilter, fps, desiredWidth, desiredHeight);

            // Each cast yields null if the source filter lacks that interface.
            this.CameraControl = this.sourceFilter as IAMCameraControl;

            this.VideoProcAmp = this.sourceFilter as IAMVideoProcAmp;

            this.Exposure = new SingleCameraControlProperty(CameraControlProperty.Exposure, this);
            this.Gain = new SingleVideoProcAmpProperty(VideoProcAmpProperty.Gain, this);
            this.Brightness = new SingleVideoProcAmpProperty(VideoProcAmpProperty.Brightness, this);
            this.Contrast = new SingleVideoProcAmpProperty(VideoProcAmpProperty.Contrast, this);
            this.WhiteBalance = new SingleVideoProcAmpProperty(VideoProcAmpProperty.WhiteBalance, this);

            hr = icgb2.RenderStream(PinCategory.Capture, MediaType.Video, this.sourceFilter, (IBaseFilter)this.sampGrabber, nullRenderer);
            DsError.ThrowExceptionForHR(hr);

            // Width and Height are filled here, so they reflect the format that was negotiated
            // rather than the requested values.
            GetTimePerFrame();
        }

        private void GetTimePerFrame()
        {
            // Retrieve the media type
            AMMediaType media = new AMMediaType();
            int hr = sampGrabber.GetConnectedMediaType(media);
            DsError.ThrowExceptionForHR(hr);
            // Only a VIDEOINFOHEADER format with a non-null format block can be read; anything
            // else throws NotSupportedException.
            if ((media.formatType != FormatType.VideoInfo) || (media.formatPtr == IntPtr.Zero))
            {
                throw new NotSupportedException("Unknown Grabber Media Format");
            }

            // Grab the size info
            VideoInfoHeader videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));

            this.Width = videoInfoHeader.BmiHeader.Width;
            this.Height = videoInfoHeader.BmiHeader.Height;
            this.timeUnitsPerFrame = videoInfoHeader.AvgTimePerFrame;

            DsUtils.FreeAMMediaType(media);
            media = null;
            // Multiplying and dividing by the same constant leaves the 100 ns count unchanged; for
            // example, 333,333 units become 33.3333 ms.
            this.TimePerFrame = new TimeSpan(
                LiveVideo2.TIME_UNITS_PER_SECOND * this.timeUnitsPerFrame / TIME_UNITS_PER_SECOND);
        }

        /// <summary>
        /// Reads the capture pin's current format, overwrites frame interval, width and height, and
        /// writes it back with SetFormat, throwing on a failing HRESULT. Example: frameRate 30
        /// gives AvgTimePerFrame 10,000,000 / 30 = 333,333. After that, gain is set to the top of
        /// its reported range in manual mode when the filter supports IAMVideoProcAmp; the HRESULTs
        /// of those two calls are not checked.
        /// </summary>
        private void SetConfigParms(ICaptureGraphBuilder2 capGraph, IBaseFilter capFilter, int frameRate, int width, int height)
        {
            int hr;
            object o;
            hr = capGraph.FindInterface(
                PinCategory.Capture,
                MediaType.Video,
                capFilter,
                typeof(IAMStreamConfig).GUID,
                out o);

            IAMStreamConfig videoStreamConfig = o as IAMStreamConfig;
            try
            {
                DsError.ThrowExceptionForHR(hr);
                if (videoStreamConfig == null)
                {
                    throw new Exception("Failed to get IAMStreamConfig");
                }

                AMMediaType media;
                hr = videoStreamConfig.GetFormat(out media);
                DsError.ThrowExceptionForHR(hr);

                VideoInfoHeader v = new VideoInfoHeader();
                // Filling the managed header from the existing block keeps every field not changed
                // below at the driver's value.
                Marshal.PtrToStructure(media.formatPtr, v);
                v.AvgTimePerFrame = LiveVideo2.TIME_UNITS_PER_SECOND / frameRate;
                v.BmiHeader.Width = width;
                v.BmiHeader.Height = height;
                // With fDeleteOld false, the existing block is overwritten in place without first
                // releasing its old contents.
                Marshal.StructureToPtr(v, media.formatPtr, false);

                hr = videoStreamConfig.SetFormat(media);
                DsError.ThrowExceptionForHR(hr);

                DsUtils.FreeAMMediaType(media);
                media = null;

                // Configure the Gain (otherwise the colors will be dark)
                IAMVideoProcAmp procAmp = capFilter as IAMVideoProcAmp;
                int min, max, step, defaultValue;
                VideoProcAmpFlags flags = 0;
                if (procAmp != null)
                {
                    procAmp.GetRange(
                        VideoProcAmpProperty.Gain, out min, out max,
                         out step, out defaultValue, out flags);
                    procAmp.Set(VideoProcAmpProperty.Gain, max, VideoProcAmpFlags.Manual);
                }
            }
            finally
            {
                // Releases the stream-config reference on both success and failure.
                Marshal.ReleaseComObject(videoStreamConfig);
            }
        }


        /// <summary>
        /// Enable the video compression and configure it's parameters
        /// </summary>
        private void ConfigureCompression(DsDevice compressorDevice, IBaseFilter aviMuxFilter)
        {
            // Create the compressor instance
            this.compressorFilter = this.CreateCompressor(compressorDevice);

            // Add the compressor to the graph

            int hr = filterGraph2.AddFilter(this.compressorFilter, "Compressor");
            DsError.ThrowExceptionForHR(hr);

            // Get the Compression dialog (Optional)
            this.vfwCompressDialogs = this.compressorFilter as IAMVfwCompressDialogs;

            // Get the default quality if possible
            IPin pin = DsFindPin.ByDirection(this.compressorFilter, PinDirection.Output, 0);
            // The compressor's first output pin may or may not expose IAMVideoCompression; quality
            // is read only when it does.
            if (pin is IAMVideoCompression)
            {
                this.iamVideoCompression = (IAMVideoCompression)pin;
            }

            // Get the default quality.
            if (this.iamVideoCompression != null)
            {
                this.iamVideoCompression.get_Quality(out this.compressionQuality);
            }

            // Connects the capture pin through the compressor to the given mux filter, as a branch
            // separate from the grabber one.
            hr = icgb2.RenderStream(PinCategory.Capture, MediaType.Video, this.sourceFilter, this.compressorFilter, aviMuxFilter);
            DsError.ThrowExceptionForHR(hr);
        }

        private double compressionQuality;
        private IAMVfwCompressDialogs vfwCompressDialogs;
        private IAMVideoCompression iamVideoCompression;
        private int desiredFPS;

        /// <summary>
        /// Create a video compressor
        /// </summary>
        private IBaseFilter CreateCompressor(DsDevice compressorDevice)
        {
            IBaseFilter compressor = null;

            // Create the DirectShow compression filter from the DS registry.
            object lala = null;
            Guid lala2 = typeof(IBaseFilter).GUID;
            // Creates a filter instance from the device's moniker, asking for IBaseFilter by its
            // GUID, without a bind context.
            compressorDevice.Mon.BindToObject(null, null, ref lala2, out lala);
            compressor = (IBaseFilter)lala;

            return compressor;
        }

        /// <summary>
        /// Called from BufferCB for every frame. The grabber's buffer is only valid during the
        /// callback, so an override must copy what it needs before returning.
        /// </summary>
        protected virtual void OnNewFrame(IntPtr pBuffer, int bufferLen)
        {
        }

        // ISampleGrabberCB
        public int BufferCB(double sampleTime, IntPtr pBuffer, int bufferLen)
        {
            // Average interval = (newest - oldest) / (count - 1). Example: at fps 30 the window
            // keeps 120 timestamps; frames exactly 1/30 s apart span 119/30 s, which gives 0.0333
            // s. With fewer than three samples the previous average stays.
            this.lastFrameIndex++;
            this.sampleTimes.Enqueue(sampleTime);
            // Remove the first to make room for a new
            if (this.sampleTimes.Count > this.desiredFPS * 4)
            {
                // After this at most desiredFPS*4 timestamps remain, roughly four seconds at the
                // requested rate.
                this.sampleTimes.Dequeue();
            }
            if (this.sampleTimes.Count > 2)
            {
                double time1 = this.sampleTimes.Peek();
                double deltaTime = (sampleTime - time1);
                double deltaTimePerFrame = deltaTime / (this.sampleTimes.Count - 1);
                this.AvarageTimePerFrame = TimeSpan.FromSeconds(deltaTimePerFrame);
            }
            this.SampleTime = TimeSpan.FromSeconds(sampleTime);
            OnNewFrame(pBuffer, bufferLen);
            // 0 is S_OK for the grabber.
            return 0;
        }

        /// <summary>
        /// Number of BufferCB calls since construction or since the last ResetFrameIndex.
        /// </summary>
        public long LastFrameIndex
        {
            get
            {
                return this.lastFrameIndex;
            }
        }
        private long lastFrameIndex;

        public void ResetFrameIndex()
        {
            this.lastFrameIndex = 0;
        }

        // ISampleGrabberCB
        public int SampleCB(double sampleTime, IMediaSample pSample)
        {
            // Required by ISampleGrabberCB; with callback mode 1 the grabber calls BufferCB
            // instead.
            return 0;
        }

        public void Dispose()
        {
        }
    }
}
