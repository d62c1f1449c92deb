/*
 * Combines several cameras into one capture unit. The constructor builds a source for each device:
 * a DirectShow source for each DsDevice entry and a PlayStation Eye source for each path string.
 * It sizes a shared wide frame and hooks every source's FinishedProcessingFrame to StitchI420Data,
 * which copies that camera's I420 planes into its column of I420Data. The last source is the sync
 * source: its frames advance a shared frame index and sample time, which are pushed to all sources
 * before FullFrameArrived is raised. Run triggers every source, then runs them, and starts a 15 Hz
 * preview timer; the MultiCameraControlProperty objects set exposure, gain and picture controls on
 * all cameras at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Controls;

using DirectShowLib;
using System.Windows.Threading;

namespace cymeRo
{
    class VideoSourceArray : DisposableObject    
    {
        VideoSource[] videoSources;
        public readonly VideoPreview[] Previews;
        private IFilterGraph2 filterGraph2;
        Dispatcher dispatcher;
        /// <summary>
        /// Count of sync-source frames since Run or the last wrap; the value is copied to every
        /// source.
        /// </summary>
        long referenceLastFrameIndex = 0;
        DispatcherTimer previewTimer;

        VideoSource syncSource;
        Delegate fullFrameDelegate;

        public readonly int Width;
        public readonly int Height;
        double desiredFPS;

        /// <summary>
        /// Uses the sync source's measured average when it is positive, otherwise the requested
        /// rate, e.g. 30 fps gives about 33.3 ms.
        /// </summary>
        public TimeSpan TimePerFrame
        {
            get
            {
                if (syncSource != null)
                    if (syncSource.AvarageTimePerFrame.TotalSeconds > 0)
                        return syncSource.AvarageTimePerFrame;

                return TimeSpan.FromSeconds(1.0 / desiredFPS);
            }
        }
        public TimeSpan SampleTime { get; protected set; }
        public double ActualFPS
        {
            get
            {
                if (syncSource != null)
                    return syncSource.ActualFPS;
                else
                    return desiredFPS;
            }
        }
        public double MegabytesPerSecond
        {
            get
            {
                return ActualFPS * MegabytesPerFrame;
            }
        }
        /// <summary>
        /// Sums each source's BytesPerFrame and divides by 1048576; two 640x480 YUY2 cameras give
        /// 1228800 bytes, about 1.17 MB, or about 35 MB/s at 30 fps.
        /// </summary>
        public double MegabytesPerFrame
        {
            get
            {
                double sum = 0;
                for (int i = 0; i < videoSources.Length; i++)
                {
                    sum += (double)videoSources[i].BytesPerFrame;
                }

                return (double)sum / (1024.0 * 1024.0);
            }
        }

        /// <summary>
        /// True only if every source supports it, so an empty array reports true.
        /// </summary>
        public bool SupportsCalibrationMode
        {
            get
            {
                bool on = true;
                for (int i = 0; i < videoSources.Length; i++)
                {
                    if (!videoSources[i].SupportsCalibrationMode)
                        on = false;
                }
                return on;
            }
        }
        public bool CalibrationModeEnabled
        {
            get
            {
                // Reports enabled if any one source is in calibration mode.
                for (int i = 0; i < videoSources.Length; i++)
                {
                    if (videoSources[i].CalibrationModeEnabled)
                        return true;
                }
                return false;
            }
            set
            {
                for (int i = 0; i < videoSources.Length; i++)
                {
                    videoSources[i].CalibrationModeEnabled = value;
                }

            }
        }

        public int Count
        {
            get
            {
                return videoSources.Length;
            }
        }

        public event EventHandler FullFrameArrived;

        public event EventHandler PreviewRendered;

        public MultiCameraControlProperty Exposure { get; protected set; }
        public MultiCameraControlProperty Gain { get; protected set; }
        public MultiCameraControlProperty Brightness { get; protected set; }
        public MultiCameraControlProperty Contrast { get; protected set; }
        public MultiCameraControlProperty WhiteBalance { get; protected set; }
        public MultiCameraControlProperty Hue { get; protected set; }
        public MultiCameraControlProperty Saturation { get; protected set; }


        /// <summary>
        /// Any device that is not a DsDevice is treated as a PlayStation Eye device path; other
        /// object types fail the string cast.
        /// </summary>
        VideoSource CreateVideoSource(object device, IFilterGraph2 filterGraph2, int width, int height, double fps)
        {
            if (device is DsDevice)
            {
                return new DirectShowVideoSource((DsDevice)device, filterGraph2, width, height, fps);
            }
            else
            {
                return new PlayStationEye.PSEyeVideoSource((string)device, width, height, fps);
            }
        }
        DateTime startTime = DateTime.MinValue;

        public List<int> Indices { get; protected set; }


        public VideoSourceArray(List<object> devices, int width, int height, double fps)
            : base()
        {
            filterGraph2 = (IFilterGraph2)(new FilterGraph());
            bool foundDS = false;
            bool foundOther = false;
            desiredFPS = fps;

            List<VideoSource> list = new List<VideoSource>();

            for (int i = 0; i < devices.Count; i++)
            {
                list.Add(CreateVideoSource(devices[i], filterGraph2, width, height, fps));

                if (devices[i] is DsDevice)
                    foundDS = true;
                else
                    foundOther = true;

            }
            videoSources = list.ToArray();


            // The graph is kept only when at least one DirectShow device is present.
            if (!foundDS)
                filterGraph2 = null;

            int maxWidth = 0;
            int maxHeight = 0;

            for (int i = 0; i < videoSources.Length; i++)
            {
                maxWidth = Math.Max(videoSources[i].StorageWidth, maxWidth);
                maxHeight = Math.Max(videoSources[i].StorageHeight, maxHeight);
            }


            // Frames are placed side by side, so the width is the widest storage width times the
            // camera count, e.g. two 640x480 sources give 1280x480, or 640x960 for two raw
            // PlayStation Eye sources.
            this.Width = maxWidth * videoSources.Length;
            this.Height = maxHeight;

            Indices = new List<int>();
            

            #region I420
            Previews = new VideoPreview[videoSources.Length];

            I420Data = new byte[Width * Height + Width * Height * 2];

            // Pinned so the buffer's address stays fixed until ReleaseUnmanagedResources frees the
            // handle.
            i420DataHandle = GCHandle.Alloc(I420Data, GCHandleType.Pinned);

            for (int i = 0; i < videoSources.Length; i++)
            {
                Indices.Add(i);
                Previews[i] = VideoPreview.Create( videoSources[i]);
                videoSources[i].Index = i;


                // Every source, the sync source included, copies its frame into the shared buffer
                // when it finishes processing.
                videoSources[i].FinishedProcessingFrame += new EventHandler(StitchI420Data);

            }
            #endregion


            if (videoSources.Length > 0)
            {
                // The last source drives full-frame timing. Its handler is added after its stitch
                // handler, so its own frame is copied before FullFrameArrived fires.
                syncSource = videoSources[videoSources.Length - 1];

                syncSource.FinishedProcessingFrame += new EventHandler(syncSource_FinishedProcessingFrame);
            }


            #region CameraControl
            Exposure = new MultiCameraControlProperty(CameraControlProperty.Exposure, videoSources);

            Gain = new MultiCameraControlProperty(VideoProcAmpProperty.Gain, videoSources);
            Brightness = new MultiCameraControlProperty(VideoProcAmpProperty.Brightness, videoSources);
            Contrast = new MultiCameraControlProperty(VideoProcAmpProperty.Contrast, videoSources);
            WhiteBalance = new MultiCameraControlProperty(VideoProcAmpProperty.WhiteBalance, videoSources);
            Hue = new MultiCameraControlProperty(VideoProcAmpProperty.Hue, videoSources);
            Saturation = new MultiCameraControlProperty(VideoProcAmpProperty.Saturation, videoSources);
            #endregion


            previewTimer = new DispatcherTimer(DispatcherPriority.Render);
            // Previews refresh at 15 Hz on the UI dispatcher, independent of the capture rate.
            previewTimer.Interval = TimeSpan.FromSeconds(1.0 / 15.0);
            previewTimer.Tick += previewTimer_Tick;

            dispatcher = Dispatcher.CurrentDispatcher;

            fullFrameDelegate = new NoArgsDelegate(OnFullFrameArrived);

            if (filterGraph2 != null)
            {
                IAMGraphStreams mGraph = (IAMGraphStreams)filterGraph2;
                // Asks the DirectShow graph to synchronise its streams by stream offset; a failing
                // HRESULT is thrown as an exception.
                int hr = mGraph.SyncUsingStreamOffset(true);
                DsError.ThrowExceptionForHR(hr);
            }


        }


        void previewTimer_Tick(object sender, EventArgs e)
        {
            for (int i = 0; i < videoSources.Length; i++)
            {
                Previews[i].UpdatePreview();
            }

            if (PreviewRendered != null)
                PreviewRendered(this, EventArgs.Empty);
        }

        void syncSource_FinishedProcessingFrame(object sender, EventArgs e)
        {
            // This wall-clock value is replaced below by the sync source's own LastSampleTime,
            // since this handler is only attached to the sync source.
            SampleTime = DateTime.Now - startTime;

            referenceLastFrameIndex++;

            if (syncSource != null)
                SampleTime = syncSource.LastSampleTime;

            for (int i = 0; i < videoSources.Length; i++)
            {
                videoSources[i].ReferenceLastSampleTime = SampleTime;
                videoSources[i].ReferenceLastFrameIndex = referenceLastFrameIndex;
            }

            // About a minute of frames wraps the counter: at 30 fps the reset comes on frame 1801
            // and restarts the clock and every source's frame index.
            if ((ActualFPS > 0) && (referenceLastFrameIndex > ActualFPS * 60))
            {
                startTime = DateTime.Now;
                referenceLastFrameIndex = 0;

                for (int i = 0; i < videoSources.Length; i++)
                {
                    videoSources[i].ResetFrameIndex();
                }
            }

            OnFullFrameArrived();
        }

        protected virtual void OnFullFrameArrived()
        {
            if (FullFrameArrived != null)
                FullFrameArrived(this, EventArgs.Empty);
        }

        /// <summary>
        /// Every source is triggered before any is run, so all start timestamps are taken in one
        /// pass before any source's Run is called.
        /// </summary>
        public void Run()
        {
            startTime = DateTime.Now;
            referenceLastFrameIndex = 0;

            previewTimer.Start();

            for (int i = 0; i < videoSources.Length; i++)
            {
                videoSources[i].Trigger();
            }

            for (int i = 0; i < videoSources.Length; i++)
            {
                videoSources[i].Run();
            }

        }

        /// <summary>
        /// Sources are stopped before the preview timer, and the shared counters return to their
        /// idle values.
        /// </summary>
        public void Stop()
        {
            for (int i = 0; i < videoSources.Length; i++)
            {
                videoSources[i].Stop();
            }

            previewTimer.Stop();

            startTime = DateTime.MinValue;
            referenceLastFrameIndex = 0;
        }

        /// <summary>
        /// Stops capture, disposes each source and then unpins the shared buffer.
        /// </summary>
        protected override void ReleaseUnmanagedResources()
        {
            Stop();
            for (int i = 0; i < videoSources.Length; i++)
            {
                videoSources[i].Dispose();
            }

            if (i420DataHandle.IsAllocated)
                i420DataHandle.Free();

            base.ReleaseUnmanagedResources();
        }

        public readonly byte[] I420Data;
        GCHandle i420DataHandle;

        /// <summary>
        /// Copies one source's I420 frame into its column of the shared frame. Offsets use the
        /// sender's storage size times the source count, so all sources are expected to share the
        /// same storage dimensions. Locking SynchRoot keeps a PlayStation Eye source's frame
        /// handler, which takes the same lock, from rewriting I420Data during the copy.
        /// </summary>
        void StitchI420Data(object sender, EventArgs e)
        {
            VideoSource source = (VideoSource)sender;

            int index = source.Index;
            lock (source.SynchRoot)
            {
                // For index 1 of two 640x480 sources, the shared luma row is 1280 wide, and each
                // source row j goes to j*1280+640.
                int videoStorageWidth = videoSources.Length * source.StorageWidth;
                int xoffset = index * source.StorageWidth;

                //Y_Plane
                for (int j = 0; j < source.StorageHeight; j++)
                {
                    int index1 = j * source.StorageWidth;
                    int index2 = j * videoStorageWidth + xoffset;
                    Array.Copy(source.I420Data, index1, I420Data, index2, source.StorageWidth);
                }

                //UV Plane
                int strideWidth = source.StorageWidth / 2;
                int strideHeight = source.StorageHeight / 2;

                // Chroma planes are half size in each direction: for the 640x480 pair each camera
                // has 320x240, the shared rows are 640 wide and camera 1 starts at column 320.
                int strideStorageWidth = videoSources.Length * strideWidth;
                int xoffsetUV = index * strideWidth;

                //U
                int Y_size = source.StorageWidth * source.StorageHeight;
                // The shared U plane begins after the luma of all cameras, at 640*480*2 = 614400
                // in the example.
                int U_Offset = source.StorageWidth * source.StorageHeight * videoSources.Length;

                for (int j = 0; j < strideHeight; j++)
                {
                    int index1 = Y_size + j * strideWidth;
                    int index2 = U_Offset + j * strideStorageWidth + xoffsetUV;
                    Array.Copy(source.I420Data, index1, I420Data, index2, strideWidth);
                }

                //V
                U_Offset = strideWidth * strideHeight * videoSources.Length;
                // V begins after the combined U plane, at 614400 + 320*240*2 = 768000; the
                // source's V starts after its own Y and U, at 307200 + 76800.
                U_Offset += source.StorageWidth * source.StorageHeight * videoSources.Length;

                for (int j = 0; j < strideHeight; j++)
                {
                    int index1 = Y_size + strideWidth * strideHeight + j * strideWidth;
                    int index2 = U_Offset + j * strideStorageWidth + xoffsetUV;
                    Array.Copy(source.I420Data, index1, I420Data, index2, strideWidth);
                }
            }

        }


        delegate void NoArgsDelegate();


        /// <summary>
        /// True only when every source delivers Bayer data; an empty array reports true.
        /// </summary>
        public bool IsRaw()
        {
            bool raw = true;
            for (int i = 0; i < videoSources.Length; i++)
                if (videoSources[i].BayerData == null)
                {
                    raw = false;
                    break;
                }

            return raw;
        }

    }

    /// <summary>
    /// Returns fixed visibility values: DebugVisibility is always Collapsed and ReleaseVisibility
    /// always Visible.
    /// </summary>
    public class VisibilityHelper
    {
        public System.Windows.Visibility DebugVisibility
        {
            get
            {
                return System.Windows.Visibility.Collapsed;
            }
        }


        public System.Windows.Visibility ReleaseVisibility
        {
            get
            {
                return System.Windows.Visibility.Visible;
            }
        }
    }
}
