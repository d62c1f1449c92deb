/*
 * Wraps a capture device as a VideoSource by building a DirectShow graph in which the device's
 * source filter feeds a sample grabber that ends in a null renderer, then turns every delivered
 * frame into the shared I420Data buffer. The constructor negotiates the format. SetConfigParms
 * picks a subtype through ChooseBestSubType and GetAvailableMediaSubTypes and requests the size
 * and rate; RenderStream connects the graph, and GetActualCameraConfiguration reads back what was
 * agreed. After Trigger runs the graph, the grabber calls BufferCB per frame, which raises
 * OnFrameArrived, converts the input to I420 and raises OnFinishedProcessingFrame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DirectShowLib;
using System.Drawing.Imaging;
using zalleLixImageLib;

namespace cymeRo
{
    internal class DirectShowVideoSource : VideoSource, ISampleGrabberCB
    {
        /// <summary>
        /// SetConfigParms compares the device name with this string; a match skips SetFormat, so
        /// that device keeps the format GetFormat reported.
        /// </summary>
        public const String AlexP_PS_EYE_DEVICE_NAME = "PS3Eye Camera";

        // must match the enum Video_Format in Video_Processing_Library.h
        private enum ellaZaFormat : int
        {
            I420 = 0,
            YUY2 = 1,
            MJPG = 2,
            RGB24 = 3
        }

        /// <summary>
        /// Set once by ChooseBestSubType during construction; it selects the BytesPerFrame formula,
        /// the deviceName suffix, the buffers allocated and the conversion branch in BufferCB.
        /// </summary>
        private ellaZaFormat videoFormat;

        /// <summary>
        /// Only the YUY2 case of BytesPerFrame uses this, since YUY2 packs each pixel into two
        /// bytes.
        /// </summary>
        public const int BYTES_PER_PIXEL = 2;

        /// <summary>
        /// Media times here are counted in 100 ns units, so ten million of them make one second;
        /// timeUnitsPerFrame holds the negotiated AvgTimePerFrame in these units.
        /// </summary>
        protected const Int64 TIME_UNITS_PER_SECOND = 10000000;
        protected Int64 timeUnitsPerFrame = 0;

        public override Double BytesPerFrame
        {
            get
            {
                // A full-size luma plane plus two quarter-size chroma planes; at 640x480 this
                // gives 307200 + 153600 = 460800 bytes.
                if (videoFormat == ellaZaFormat.I420)
                    return (this.CaptureWidth * this.CaptureHeight) + (this.CaptureWidth * this.CaptureHeight) / 2;

                // At 640x480 this gives 614400 bytes.
                if (videoFormat == ellaZaFormat.YUY2)
                    return CaptureWidth * CaptureHeight * BYTES_PER_PIXEL;

                // Three bytes per pixel, so 921600 bytes at 640x480.
                if (videoFormat == ellaZaFormat.RGB24)
                    return CaptureWidth * CaptureHeight * 3;

                if (videoFormat == ellaZaFormat.MJPG)
                    return 0; // read this from the frame itself when reading uncompressed data

                return 0;
            }
        }

        /// <summary>
        /// Taken from the connected media type, and checked against CaptureWidth and CaptureHeight
        /// at the end of the constructor.
        /// </summary>
        private Int32 actualWidth;
        private Int32 actualHeight;

        public override String Name
        {
            get { return deviceName; }
        }

        public override bool SupportsCalibrationMode
        {
            get { return false; }
        }

        public override bool CalibrationModeEnabled
        {
            get { return false; }
            // The value is discarded because SupportsCalibrationMode is false.
            set { }
        }

        #region Private Members

        private DsDevice dsDevice;
        private String deviceName;
        private IFilterGraph2 filterGraph2;
        private ICaptureGraphBuilder2 icgb2;
        private IBaseFilter sourceFilter;
        private ISampleGrabber sampGrabber;
        private IBaseFilter nullRenderer;
        private IMediaControl mediaControl;
        private IMediaEventEx mediaEventEx;
        private bool isRunning;

        #endregion

        #region Stream Controls and Properties

        protected IAMDroppedFrames iAMDroppedFrames;

        #endregion

        /// <summary>
        /// Filled by 'as' casts on the source filter, so either one is null when the driver lacks
        /// that interface.
        /// </summary>
        public IAMCameraControl CameraControl { get; protected set; }
        public IAMVideoProcAmp VideoProcAmp { get; protected set; }

        public SingleCameraControlProperty Exposure { get; protected set; }
        public SingleVideoProcAmpProperty Gain { get; protected set; }
        public SingleVideoProcAmpProperty Brightness { get; protected set; }
        public SingleVideoProcAmpProperty Contrast { get; protected set; }
        public SingleVideoProcAmpProperty WhiteBalance { get; protected set; }
        public SingleVideoProcAmpProperty Hue { get; protected set; }
        public SingleVideoProcAmpProperty Saturation { get; protected set; }

        /// <summary>
        /// Created only in MJPG mode, where BufferCB decodes each frame through it.
        /// </summary>
        private MJPEGDecompressor mjpegDecompressor;
        /// <summary>
        /// Updated by each BufferCB call to hold the last raw buffer address and its length.
        /// </summary>
        private int originalDataLength;
        private IntPtr originalData = IntPtr.Zero;
        /// <summary>
        /// Allocated only in RGB24 mode, so ReleaseUnmanagedResources checks IsAllocated before
        /// freeing it.
        /// </summary>
        private GCHandle rgbDataHandle;

        public DirectShowVideoSource(DsDevice device, IFilterGraph2 fg2, int desiredWidth, int desiredHeight, double desiredFPS)
            : base(desiredWidth, desiredHeight, desiredFPS)
        {
            dsDevice = device;

            filterGraph2 = fg2;
            // With no graph supplied, the source builds and owns its own filter graph.
            if (filterGraph2 == null)
                filterGraph2 = (IFilterGraph2)new FilterGraph();
            icgb2 = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();

            int hr;
            hr = icgb2.SetFiltergraph(filterGraph2);
            DsError.ThrowExceptionForHR(hr);

            // These casts yield null if the graph lacks the interface; Trigger and Stop call
            // mediaControl directly.
            mediaControl = filterGraph2 as IMediaControl;
            mediaEventEx = filterGraph2 as IMediaEventEx;

            hr = filterGraph2.AddSourceFilterForMoniker(dsDevice.Mon, null, "Video Input Filter", out sourceFilter);
            DsError.ThrowExceptionForHR(hr);

            sampGrabber = (ISampleGrabber)new SampleGrabber();
            // SetConfigParms pushes the format to the capture pin and also sets videoFormat; the
            // same media type then restricts what the grabber accepts, and it is freed afterwards.
            AMMediaType media = SetConfigParms(icgb2, sourceFilter, (int)Math.Round(desiredFPS), desiredWidth, desiredHeight);

            hr = sampGrabber.SetMediaType(media);
            DsError.ThrowExceptionForHR(hr);
            DsUtils.FreeAMMediaType(media);
            media = null;

            // The second argument 1 routes each frame to BufferCB with a raw buffer pointer;
            // SampleCB is not used in this mode.
            hr = sampGrabber.SetCallback(this, 1);
            DsError.ThrowExceptionForHR(hr);

            hr = filterGraph2.AddFilter((IBaseFilter)sampGrabber, "SampleGrabber");
            DsError.ThrowExceptionForHR(hr);

            nullRenderer = (IBaseFilter)new NullRenderer();
            hr = filterGraph2.AddFilter(nullRenderer, "Null Renderer");
            DsError.ThrowExceptionForHR(hr);

            // http://msdn.microsoft.com/en-us/library/windows/desktop/dd407326(v=vs.85).aspx
            CameraControl = sourceFilter as IAMCameraControl;

            // http://msdn.microsoft.com/en-us/library/windows/desktop/dd376795(v=vs.85).aspx
            VideoProcAmp = sourceFilter as IAMVideoProcAmp;

            iAMDroppedFrames = sourceFilter as IAMDroppedFrames;

            Exposure = new SingleCameraControlProperty(CameraControlProperty.Exposure, this);
            Gain = new SingleVideoProcAmpProperty(VideoProcAmpProperty.Gain, this);
            Brightness = new SingleVideoProcAmpProperty(VideoProcAmpProperty.Brightness, this);
            Contrast = new SingleVideoProcAmpProperty(VideoProcAmpProperty.Contrast, this);
            WhiteBalance = new SingleVideoProcAmpProperty(VideoProcAmpProperty.WhiteBalance, this);
            Hue = new SingleVideoProcAmpProperty(VideoProcAmpProperty.Hue, this);
            Saturation = new SingleVideoProcAmpProperty(VideoProcAmpProperty.Saturation, this);

            // Connects the source's capture pin through the grabber to the null renderer, which
            // discards samples. This must come before GetActualCameraConfiguration, because it
            // reads the media type of the connected pin.
            hr = icgb2.RenderStream(PinCategory.Capture, MediaType.Video, sourceFilter, (IBaseFilter)sampGrabber, nullRenderer);
            DsError.ThrowExceptionForHR(hr);

            GetActualCameraConfiguration();

            deviceName = dsDevice.Name;

            // The suffix makes the chosen format visible through Name.
            if (videoFormat == ellaZaFormat.MJPG)
            {
                deviceName += " (MJPEG mode)";
                mjpegDecompressor = new MJPEGDecompressor(desiredWidth, desiredHeight, 0);
            }
            else if (videoFormat == ellaZaFormat.YUY2)
            {
                deviceName += " (YUY2 mode)";
            }
            else if (videoFormat == ellaZaFormat.I420)
            {
                deviceName += " (I420 mode)";
            }
            else if (videoFormat == ellaZaFormat.RGB24)
            {
                deviceName += " (RGB24 mode)";
                // RGB24 frames arrive as packed rows, so a full-frame staging array is pinned for
                // the native RGB24toI420 conversion.
                RGBData = new Byte[CaptureWidth * CaptureHeight * 3];
                rgbDataHandle = GCHandle.Alloc(RGBData, GCHandleType.Pinned);
            }

            // The driver may settle on another size; asking for 1280x720 but getting 640x480
            // throws here, after the graph has been built.
            if (actualWidth != CaptureWidth || actualHeight != CaptureHeight)
            {
                throw new Exception("Camera could not set " + CaptureWidth + "x" + CaptureHeight + " resolution and requested " + actualWidth + "x" + actualHeight + " instead.");
            }
        }

        public int DirectShowGetDroppedFrames()
        {
            // Returns 0 both when the filter has no dropped-frame interface and when the query
            // fails, so 0 does not prove that no frames were lost.
            if (iAMDroppedFrames == null)
                return 0;

            try
            {
                int droppedFrames = 0;
                int hr = iAMDroppedFrames.GetNumDropped(out droppedFrames);
                DsError.ThrowExceptionForHR(hr);
                return droppedFrames;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private void GetActualCameraConfiguration()
        {
            AMMediaType media = new AMMediaType();
            // Works only on a connected grabber, which is why the constructor calls this after
            // RenderStream.
            int hr = sampGrabber.GetConnectedMediaType(media);
            DsError.ThrowExceptionForHR(hr);

            // Only the VideoInfo header layout is parsed; any other format block is rejected.
            if ((media.formatType != FormatType.VideoInfo) || (media.formatPtr == IntPtr.Zero))
            {
                throw new NotSupportedException("Unknown Grabber Media Format");
            }

            VideoInfoHeader videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
            actualWidth = videoInfoHeader.BmiHeader.Width;
            actualHeight = videoInfoHeader.BmiHeader.Height;
            timeUnitsPerFrame = videoInfoHeader.AvgTimePerFrame;

            DsUtils.FreeAMMediaType(media);
            media = null;

            // The multiply and divide cancel, so TimePerFrame gets timeUnitsPerFrame ticks, and
            // TimeSpan ticks are also 100 ns; 333333 units give about 33.3 ms.
            TimePerFrame = new TimeSpan((TIME_UNITS_PER_SECOND * timeUnitsPerFrame) / TIME_UNITS_PER_SECOND);
        }

        private AMMediaType SetConfigParms(ICaptureGraphBuilder2 capGraph, IBaseFilter capFilter, int frameRate, int width, int height)
        {
            AMMediaType media;
            int hr;

            object o;
            // hr is checked inside the try, so a failed lookup still reaches the finally block.
            hr = capGraph.FindInterface(PinCategory.Capture, MediaType.Video, capFilter, typeof(IAMStreamConfig).GUID, out o);
            IAMStreamConfig videoStreamConfig = o as IAMStreamConfig;
            try
            {
                DsError.ThrowExceptionForHR(hr);

                if (videoStreamConfig == null)
                {
                    throw new Exception("Failed to get IAMStreamConfig");
                }

                hr = videoStreamConfig.GetFormat(out media);
                DsError.ThrowExceptionForHR(hr);

                //
                // To obtain the image in bitmap format, use a media type of MEDIASUBTYPE_RGB24 or MEDIASUBTYPE_RGB32, and specify 
                // a uncompressed video format. To select an uncompressed format, set the major type and subtype GUIDs in the AM_MEDIA_TYPE structure 
                //
                VideoInfoHeader v = new VideoInfoHeader();
                Marshal.PtrToStructure(media.formatPtr, v);

                // At 30 fps this sets 10000000 / 30 = 333333 units per frame.
                v.AvgTimePerFrame = TIME_UNITS_PER_SECOND / frameRate;

                v.BmiHeader.Width = width;
                v.BmiHeader.Height = height; // negative for a bottom-up image 

                v.SrcRect.left = 0;
                v.SrcRect.top = 0;
                v.SrcRect.right = width;
                v.SrcRect.bottom = height;

                v.TargetRect.left = 0;
                v.TargetRect.top = 0;
                v.TargetRect.right = width;
                v.TargetRect.bottom = height;

                // Writes the edited header back into the format block that media owns, so
                // SetFormat and the grabber see the new size and rate.
                Marshal.StructureToPtr(v, media.formatPtr, false);

                media.majorType = MediaType.Video;
                // Sets the videoFormat field here, before the constructor reads it to pick buffers
                // and decoders.
                videoFormat = ChooseBestSubType(videoStreamConfig);

                if (videoFormat == ellaZaFormat.MJPG)
                    media.subType = MediaSubType.MJPG;
                else if (videoFormat == ellaZaFormat.YUY2)
                    media.subType = MediaSubType.YUY2;
                else if (videoFormat == ellaZaFormat.I420)
                    media.subType = MediaSubType.I420;
                else
                    media.subType = MediaSubType.RGB24;

                media.formatType = FormatType.VideoInfo;

                // HACK - SetFormat() in ps3eye driver crashed when dealing with YUV422 format 320x240
                if (dsDevice.Name != AlexP_PS_EYE_DEVICE_NAME)
                {
                    hr = videoStreamConfig.SetFormat(media);
                }

                // If SetFormat was skipped, hr still holds the GetFormat result, so this check
                // passes whenever GetFormat succeeded.
                DsError.ThrowExceptionForHR(hr);

                // http://msdn.microsoft.com/en-us/library/windows/desktop/dd390434(v=vs.85).aspx
                IAMVideoProcAmp pProcAmp = capFilter as IAMVideoProcAmp;
                if (pProcAmp != null)
                {
                    // These video parameters may not support Get or Set, and may not have Auto support

                    int _min, _max, _steppingDelta, _default;
                    VideoProcAmpFlags _flags;

                    // set this before any other parameter for an effect, because it sends the I2C data to PS3EYE
                    pProcAmp.GetRange(VideoProcAmpProperty.Gain,
                        out _min, out _max, out _steppingDelta, out _default, out _flags);
                    // The results of GetRange and Set are not checked, so a camera that refuses
                    // gain changes does not stop construction.
                    pProcAmp.Set(VideoProcAmpProperty.Gain,
                        _max, VideoProcAmpFlags.Manual);
                }
            }
            finally
            {
                // Runs on success and on every exception thrown above.
                Marshal.ReleaseComObject(videoStreamConfig);
            }

            // The caller owns the returned media type and frees it with FreeAMMediaType.
            return media;
        }

        private List<Guid> GetAvailableMediaSubTypes(IAMStreamConfig videoStreamConfig)
        {
            // Collects the distinct subtype GUIDs across all capabilities the pin reports.
            List<Guid> subTypes = new List<Guid>();

            int numberOfCapabilities;
            int sizeOfSCC;
            videoStreamConfig.GetNumberOfCapabilities(out numberOfCapabilities, out sizeOfSCC);

            VideoStreamConfigCaps scc = new VideoStreamConfigCaps();
            // The caps buffer is used only when the driver's struct size matches the managed
            // layout; otherwise the list stays empty and ChooseBestSubType throws.
            if (sizeOfSCC == Marshal.SizeOf(scc))
            {
                IntPtr SCCPTR = Marshal.AllocHGlobal(sizeOfSCC);

                for (int f = 0; f < numberOfCapabilities; f++)
                {
                    AMMediaType mt;
                    videoStreamConfig.GetStreamCaps(f, out mt, SCCPTR);

                    // Capabilities usually repeat a subtype once per resolution, so duplicates are
                    // skipped.
                    if (!subTypes.Contains(mt.subType))
                        subTypes.Add(mt.subType);

                    DsUtils.FreeAMMediaType(mt);
                }

                Marshal.FreeHGlobal(SCCPTR);
            }

            return subTypes;
        }

        private ellaZaFormat ChooseBestSubType(IAMStreamConfig videoStreamConfig)
        {
            List<Guid> subTypes = GetAvailableMediaSubTypes(videoStreamConfig);

            // Order of preference: MJPG when PrefereMJPG is set, then I420, YUY2, MJPG, and RGB24
            // or RGB32 mapped to RGB24 capture.
            if (subTypes.Contains(MediaSubType.MJPG) && PrefereMJPG)
                return ellaZaFormat.MJPG;

            if (subTypes.Contains(MediaSubType.I420))
                return ellaZaFormat.I420;

            if (subTypes.Contains(MediaSubType.YUY2))
                return ellaZaFormat.YUY2;

            if (subTypes.Contains(MediaSubType.MJPG))
                return ellaZaFormat.MJPG;

            if (subTypes.Contains(MediaSubType.RGB24) || subTypes.Contains(MediaSubType.RGB32))
                return ellaZaFormat.RGB24;

            // Reached when none of the supported subtypes is offered, including when the list is
            // empty.
            throw new Exception("Incompatible camera");
        }

        public override void Trigger()
        {
            // Frames reach BufferCB only once the graph is running.
            int hr = mediaControl.Run();
            DsError.ThrowExceptionForHR(hr);

            isRunning = true;
        }

        /// <summary>
        /// Does nothing; capture is driven by the running graph started in Trigger.
        /// </summary>
        public override void Run()
        {
        }

        public override void Stop()
        {
            int hr = mediaControl.Stop();
            DsError.ThrowExceptionForHR(hr);
            // Cleared so that ReleaseUnmanagedResources does not stop the graph a second time.
            isRunning = false;
        }

        /// <summary>
        /// NOTE: THIS IS CALLBACK FOLKS, let's keep this lean and mean
        /// </summary>
        public int BufferCB(double sampleTime, IntPtr pBuffer, int bufferLen)
        {
            originalData = pBuffer;
            originalDataLength = bufferLen;

            // Raised before conversion, so handlers get the raw buffer while I420Data still holds
            // the previous frame.
            OnFrameArrived(TimeSpan.FromSeconds(sampleTime), pBuffer, bufferLen);

            if (videoFormat == ellaZaFormat.I420)
            {
                // Native I420 input needs no conversion; I420Data.Length bytes are copied straight
                // out.
                Marshal.Copy(pBuffer, I420Data, 0, I420Data.Length);
            }
            else if (videoFormat == ellaZaFormat.YUY2)
            {
                MJPEGCompressor.YUYV422toI420(pBuffer, Marshal.UnsafeAddrOfPinnedArrayElement(I420Data, 0), CaptureWidth, CaptureHeight);
            }
            else if (videoFormat == ellaZaFormat.RGB24)
            {
                // Rows are copied in reverse order; with height 240, source row 0 lands at row 239
                // of RGBData, turning the bottom-up RGB layout top-down before conversion.
                for (int y = 0; y < CaptureHeight; y++)
                {
                    int offset = (CaptureHeight - 1 - y) * CaptureWidth * 3;
                    IntPtr srcPtr = new IntPtr(pBuffer.ToInt64() + (y * CaptureWidth * 3));
                    Marshal.Copy(srcPtr, RGBData, offset, CaptureWidth * 3);
                }
                MJPEGCompressor.RGB24toI420(Marshal.UnsafeAddrOfPinnedArrayElement(RGBData, 0), Marshal.UnsafeAddrOfPinnedArrayElement(I420Data, 0), CaptureWidth, CaptureHeight);
            }
            else if (videoFormat == ellaZaFormat.MJPG)
            {
                // Decodes the compressed frame, then copies the decoder's uncompressed output into
                // I420Data.
                mjpegDecompressor.Decompress(pBuffer, bufferLen);
                Marshal.Copy(mjpegDecompressor.LastUncompressedFrame, I420Data, 0, I420Data.Length);
            }

            // Raised only after I420Data holds the converted frame.
            OnFinishedProcessingFrame();

            // Returning 0 reports success for the callback.
            return 0;
        }

        public int SampleCB(double sampleTime, IMediaSample pSample)
        {
            // Required by ISampleGrabberCB, but the callback mode chosen in the constructor sends
            // frames to BufferCB instead.
            return 0;
        }

        protected override void ReleaseUnmanagedResources()
        {
            // Stops the graph first, so no callback writes into RGBData after its pin is released.
            if (isRunning)
                Stop();

            if (rgbDataHandle.IsAllocated)
                rgbDataHandle.Free();

            base.ReleaseUnmanagedResources();
        }
    }
}
