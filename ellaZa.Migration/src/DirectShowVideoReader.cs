/*
 * Decodes a video file to 32-bit RGB frames with a DirectShow graph. The graph runs from the
 * file's source filter through a sample grabber into a null renderer. The constructor builds and
 * connects the graph, reads the frame size, count and rate from the negotiated format, and removes
 * the reference clock so frames are delivered as fast as they decode. Frames are read one at a
 * time with ReadSingleFrame, or streamed with BeginReadAll, whose grabber callback runs ReadFrame
 * for each sample. Both paths copy into the single shared FrameData buffer, flipping it to
 * top-down order. They update FrameIndex and raise FrameRead, so handlers must use the data before
 * the next frame overwrites it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using DirectShowLib;
using ellaZa.Migration.Properties;

namespace ellaZa.Migration
{
    public class DirectShowVideoReader
    {
        private const string MICROSOFT_MJPEG_DECOMPRESSOR = "MJPEG Decompressor";
        private const string MICROSOFT_AVI_SPLITTER = "AVI Splitter";
        private const string MICROSOFT_COLOR_SPACE_CONVERTER = "Color Space Converter";
        private const int BI_RGB = 0;

        private const string SOURCE_FILTER_NAME = "Source";
        private const string SAMPLE_GRABBER_FILTER_NAME = "SampleGrabber";
        private const string RENDERER_FILTER_NAME = "Renderer";

        /// <summary>
        /// Set in GetVideoInfo. When true, seek positions and durations are frame numbers;
        /// otherwise they are 100-ns units.
        /// </summary>
        private bool isTimeInFrames;
        /// <summary>
        /// AvgTimePerFrame from the connected format, used for unit conversions when frame time is
        /// unavailable.
        /// </summary>
        private long timeUnitsPerFrame;

        private readonly string filePath;
        private readonly int frameWidth;
        private readonly int frameHeight;
        private readonly int frameCount;
        private readonly decimal frameRate;

        private readonly FilterGraph filterGraph;
        private readonly SampleGrabber sampleGrabber;

        /// <summary>
        /// Reused for every frame: Width*Height*4 bytes, top row first.
        /// </summary>
        private readonly byte[] frameData;
        private int frameIndex;

        public string FilePath
        {
            get { return filePath; }
        }

        public int FrameWidth
        {
            get { return frameWidth; }
        }

        public int FrameHeight
        {
            get { return frameHeight; }
        }

        public int FrameCount
        {
            get { return frameCount; }
        }

        public decimal FrameRate
        {
            get { return frameRate; }
        }

        private IGraphBuilder GraphBuilder
        {
            get { return (IGraphBuilder) filterGraph; }
        }

        private IMediaSeeking MediaSeeking
        {
            get { return (IMediaSeeking) filterGraph; }
        }

        private IMediaFilter MediaFilter
        {
            get { return (IMediaFilter) filterGraph; }
        }

        private IMediaControl MediaControl
        {
            get { return (IMediaControl) filterGraph; }
        }

        private IMediaEventEx MediaEvent
        {
            get { return (IMediaEventEx) filterGraph; }
        }

        private ISampleGrabber SampleGrabber
        {
            get { return (ISampleGrabber) sampleGrabber; }
        }

        public DirectShowVideoReader(string filePath)
        {
            this.filePath = filePath;
            this.filterGraph = new FilterGraph();
            {
                IBaseFilter sourceFilter = null;
                InvokeDirectShowCall(() => GraphBuilder.AddSourceFilter(FilePath, SOURCE_FILTER_NAME, out sourceFilter));
                // The filters are added before connecting, so RenderStream can use them when it
                // builds the path to the grabber.
                AddMicrosoftFilters();
                this.sampleGrabber = new SampleGrabber();
                // The grabber's media type must be set before connection so that negotiation
                // yields RGB32 video; GetVideoInfo then checks the type actually agreed.
                SetSampleGrabberMediaType();
                InvokeDirectShowCall(() => GraphBuilder.AddFilter((IBaseFilter) SampleGrabber, SAMPLE_GRABBER_FILTER_NAME));
                IBaseFilter nullRenderer = (IBaseFilter) new NullRenderer();
                InvokeDirectShowCall(() => GraphBuilder.AddFilter(nullRenderer, RENDERER_FILTER_NAME));
                ConnectFilters(sourceFilter, nullRenderer);
            }
            // Needs the connected grabber, so it has to come after ConnectFilters.
            GetVideoInfo(out frameWidth, out frameHeight, out frameCount, out frameRate);
            frameData = new byte[FrameWidth*FrameHeight*4];
            // A null sync source removes the reference clock, so the graph runs without pacing to
            // playback speed.
            InvokeDirectShowCall(() => MediaFilter.SetSyncSource(null));
        }

        private void AddMicrosoftFilters()
        {
            var microsoftFilterNames = new[] { MICROSOFT_MJPEG_DECOMPRESSOR, MICROSOFT_AVI_SPLITTER, MICROSOFT_COLOR_SPACE_CONVERTER };
            // Only installed filters whose name matches one of the three above are bound and
            // added, under their own names; none found means none added.
            var filters = DsDevice.GetDevicesOfCat(FilterCategory.LegacyAmFilterCategory);
            filters.Where(d => microsoftFilterNames.Contains(d.Name)).ToList().ForEach(mjpgDevice =>
            {
                object microsoftFilter;
                var mjpgFilterGuid = typeof (IBaseFilter).GUID;
                mjpgDevice.Mon.BindToObject(null, null, ref mjpgFilterGuid, out microsoftFilter);
                InvokeDirectShowCall(() => GraphBuilder.AddFilter((IBaseFilter) microsoftFilter, mjpgDevice.Name));
            });
        }

        private void SetSampleGrabberMediaType()
        {
            var mediaType = new AMMediaType();
            try
            {
                mediaType.majorType = MediaType.Video;
                mediaType.subType = MediaSubType.RGB32;
                mediaType.formatType = FormatType.VideoInfo;
                InvokeDirectShowCall(() => SampleGrabber.SetMediaType(mediaType));
            }
            finally
            {
                // Runs in finally so the format block is released even when SetMediaType fails.
                DsUtils.FreeAMMediaType(mediaType);
            }
        }

        private void ConnectFilters(IBaseFilter source, IBaseFilter renderer)
        {
            ICaptureGraphBuilder2 builder = (ICaptureGraphBuilder2) new CaptureGraphBuilder2();
            InvokeDirectShowCall(() => builder.SetFiltergraph(GraphBuilder));
            string extension = Path.GetExtension(FilePath).ToLowerInvariant();
            DsGuid mediaType;
            // The extension is lower-cased first, so "clip.AVI" matches ".avi". A null media type
            // lets RenderStream choose the stream; .wmv is limited to video, and any other
            // extension fails before rendering.
            switch (extension)
            {
                case ".avi":
                case ".mpg":
                case ".mov":
                    mediaType = null;
                    break;
                case ".wmv":
                    mediaType = MediaType.Video;
                    break;
                default:
                    throw new NotSupportedException("Video format '" + extension + "' is not supported.");
            }
            try
            {
                InvokeDirectShowCall(() => builder.RenderStream(null, mediaType, source, (IBaseFilter) SampleGrabber, renderer));
            }
            catch (Exception e)
            {
                // Any failure is rethrown as a plain Exception, keeping the message and adding a
                // hint about codecs.
                throw new Exception(e.Message + "\n(Possible cause of this problem is missing video codec.)");
            }
        }

        private void GetVideoInfo(out int width, out int height, out int frameCount, out decimal frameRate)
        {
            {
                var mediaType = new AMMediaType();
                try
                {
                    InvokeDirectShowCall(() => SampleGrabber.GetConnectedMediaType(mediaType));
                    if ((mediaType.formatType != FormatType.VideoInfo) || (mediaType.formatPtr == IntPtr.Zero))
                        throw new NotSupportedException(Resources.UnrecognizedMediaFormat);
                    VideoInfoHeader infoHeader = (VideoInfoHeader) Marshal.PtrToStructure(mediaType.formatPtr, typeof (VideoInfoHeader));
                    // Accepts only uncompressed 32-bit frames with a non-negative height; a
                    // positive height means a bottom-up bitmap, which the copy step later flips.
                    if ((infoHeader.BmiHeader.BitCount != 32) || (infoHeader.BmiHeader.Compression != BI_RGB) || (infoHeader.BmiHeader.Height < 0))
                        throw new NotSupportedException(Resources.UnrecognizedMediaFormat);
                    width = infoHeader.BmiHeader.Width;
                    height = infoHeader.BmiHeader.Height;
                    this.timeUnitsPerFrame = infoHeader.AvgTimePerFrame;
                }
                finally
                {
                    DsUtils.FreeAMMediaType(mediaType);
                }
            }
            isTimeInFrames = true;
            // Tries to switch seeking to frame units; if the graph refuses, the reader falls back
            // to reference time and the flag stays false.
            try
            {
                InvokeDirectShowCall(() => MediaSeeking.SetTimeFormat(TimeFormat.Frame));
            }
            catch (Exception)
            {
                isTimeInFrames = false;
            }
            {
                long duration = 0;
                InvokeDirectShowCall(() => MediaSeeking.GetDuration(out duration));
                // In frame units the count is the duration minus one (at least 1); otherwise it is
                // the duration divided by the time per frame.
                frameCount = isTimeInFrames
                            ? DirectShowTimeUtils.DurationToFrameCount(duration)
                            : DirectShowTimeUtils.DurationToFrameCount(duration, timeUnitsPerFrame);
            }
            frameRate = DirectShowTimeUtils.TimePerFrameToFrameRate(timeUnitsPerFrame);
        }

        public byte[] FrameData
        {
            get { return frameData; }
        }

        public int FrameIndex
        {
            get { return frameIndex; }
        }

        public event EventHandler FrameRead;

        private void OnFrameRead(EventArgs args)
        {
            EventHandler handler = FrameRead;
            if (handler != null) handler(this, args);
        }

        public void ReadSingleFrame(int frameIndex)
        {
            // One-shot with buffering makes the graph stop after the first sample and keeps that
            // sample for GetCurrentBuffer, with no callback in use.
            InvokeDirectShowCall(() => SampleGrabber.SetOneShot(true));
            InvokeDirectShowCall(() => SampleGrabber.SetBufferSamples(true));
            InvokeDirectShowCall(() => SampleGrabber.SetCallback(null, 1));
            SeekToFrame(frameIndex);
            InvokeDirectShowCall(() => MediaControl.Run());
            EventCode eventCode;
            // A timeout of -1 waits without limit until the graph signals completion.
            InvokeDirectShowCall(() => MediaEvent.WaitForCompletion(-1, out eventCode));
            InvokeDirectShowCall(() => MediaControl.Pause());
            byte[] tempFrameData = new byte[FrameData.Length];
            int dataLength = tempFrameData.Length;
            {
                // GetCurrentBuffer writes through a raw pointer, so the temporary array is pinned
                // until the copy ends.
                var dataHandle = GCHandle.Alloc(tempFrameData, GCHandleType.Pinned);
                try
                {
                    IntPtr data = dataHandle.AddrOfPinnedObject();
                    // dataLength goes in as the buffer size and comes back as the number of bytes
                    // written.
                    InvokeDirectShowCall(() => SampleGrabber.GetCurrentBuffer(ref dataLength, data));
                    CopyFrameDataFromBuffer(data);
                }
                finally
                {
                    dataHandle.Free();
                }
            }
            // The index is updated only after the data is in FrameData, so FrameRead handlers see
            // a matching pair.
            this.frameIndex = frameIndex;
            OnFrameRead(EventArgs.Empty);
        }

        public void BeginReadAll(int startFrameIndex = 0)
        {
            InvokeDirectShowCall(() => SampleGrabber.SetOneShot(false));
            InvokeDirectShowCall(() => SampleGrabber.SetBufferSamples(false));
            var sbCallback = new SampleGrabberCallback(ReadFrame);
            // A callback type of 1 makes the grabber call BufferCB with a pointer to each sample's
            // bytes.
            InvokeDirectShowCall(() => SampleGrabber.SetCallback(sbCallback, 1));
            // Starts one below the first frame because ReadFrame increments before raising the
            // event, making the first delivered index equal startFrameIndex.
            frameIndex = startFrameIndex - 1;
            SeekToFrame(startFrameIndex);
            InvokeDirectShowCall(() => MediaControl.Run());
        }

        public void PauseReadAll()
        {
            InvokeDirectShowCall(() => MediaControl.Pause());
        }

        public void ResumeReadAll()
        {
            InvokeDirectShowCall(() => MediaControl.Run());
        }

        public void StopReadAll()
        {
            InvokeDirectShowCall(() => MediaControl.Stop());
        }

        /// <summary>
        /// Once the last index (FrameCount - 1) is reached, later samples are ignored, so FrameData
        /// keeps the last frame. Example: with 100 frames, nothing is copied after index 99.
        /// </summary>
        private void ReadFrame(IntPtr buffer, int bufferLength)
        {
            if (FrameIndex == FrameCount - 1) return;
            CopyFrameDataFromBuffer(buffer);
            frameIndex++;
            OnFrameRead(EventArgs.Empty);
        }

        private void CopyFrameDataFromBuffer(IntPtr buffer)
        {
            int stride = FrameWidth*4;
            Parallel.For(0, FrameHeight, y =>
            {
                // Source row y goes to row Height - 1 - y. With height 480, row 0 lands at row
                // 479. Each row is a separate stride-sized slice, so the parallel copies don't
                // overlap.
                Marshal.Copy(buffer + y*stride, frameData, (FrameHeight - y - 1)*stride, stride);
            });
        }

        private void SeekToFrame(int frameIndex)
        {
            // Converts the index to the time format chosen in GetVideoInfo.
            long position = isTimeInFrames ? frameIndex : DirectShowTimeUtils.FrameIndexToPosition(frameIndex, timeUnitsPerFrame);
            // Sets an absolute start position and leaves the stop position unchanged.
            InvokeDirectShowCall(() => MediaSeeking.SetPositions(new DsLong(position), AMSeekingSeekingFlags.AbsolutePositioning, new DsLong(0), AMSeekingSeekingFlags.NoPositioning));
        }

        private static void InvokeDirectShowCall(Func<int> directShowCall)
        {
            var hresult = directShowCall();
            // A failing (negative) HRESULT becomes an exception; success codes pass silently.
            DsError.ThrowExceptionForHR(hresult);
        }

        private class SampleGrabberCallback : ISampleGrabberCB
        {
            private readonly Func<double, IntPtr, int, int> bufferCallback;

            public SampleGrabberCallback(Action<IntPtr, int> bufferCallback)
            {
                // Adapts the simple action to the BufferCB signature, dropping the sample time and
                // returning 0 (S_OK).
                this.bufferCallback = (sample, buffer, length) =>
                {
                    bufferCallback(buffer, length);
                    return 0;
                };
            }

            int ISampleGrabberCB.BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
            {
                return bufferCallback(SampleTime, pBuffer, BufferLen);
            }

            int ISampleGrabberCB.SampleCB(double SampleTime, IMediaSample pSample)
            {
                // Not used, because the callback type passed to SetCallback selects BufferCB.
                throw new NotSupportedException();
            }
        }
    }
}
