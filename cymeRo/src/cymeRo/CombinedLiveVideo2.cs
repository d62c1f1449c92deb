/*
 * Combines several cameras into one side-by-side RGB24 image. All BufferedLiveVideo2 instances
 * share one filter graph, and each copies its rows into its own column of a shared back buffer.
 * When the last camera delivers a frame, the back buffer is copied into Data while every camera's
 * lock is held, and then CurrentTimeInvalidated is raised. Frame rate, throughput and frame timing
 * are taken from the last camera. The graph starts with Run after construction, and Dispose stops
 * it before disposing each camera and releasing the COM objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DirectShowLib;

using System.Threading;

namespace cymeRo
{
    class CombinedLiveVideo2 : IDisposable
    {
        /// <summary>
        /// Per-camera capture objects in the order of the devices list; which column each one fills
        /// is decided through Indices.
        /// </summary>
        BufferedLiveVideo2[] liveVideos;

        /// <summary>
        /// One graph and builder are shared by every camera, so Run and Stop act on all of them
        /// together.
        /// </summary>
        private IFilterGraph2 filterGraph2;
        private ICaptureGraphBuilder2 icgb2;
        private IMediaControl mediaControl;
        private IMediaEventEx mediaEventEx;

        private DsDevice compressorDevice;
        private IBaseFilter aviMuxFilter;
        
        public int Width { get; protected set; }
        public int Height { get; protected set; }
        public TimeSpan TimePerFrame { get; protected set; }
        public TimeSpan SampleTime { get; protected set; }

        /// <summary>
        /// Concatenates a label for each camera, numbered from 1 and separated by runs of spaces;
        /// empty when there are no cameras.
        /// </summary>
        public String Names
        {
            get
            {
                String rVal = "";
                for (int i = 0; i < liveVideos.Length; i++)
                {
                    rVal += "Camera " + (i + 1) + ": " + liveVideos[i].Name + "        ";
                }
                return rVal;
            }
        }

        /// <summary>
        /// Taken from the last camera only, because that camera's frames drive the combined update;
        /// zero when there are no cameras.
        /// </summary>
        public TimeSpan AvarageTimePerFrame
        {
            get
            {
                if (liveVideos.Length > 0)
                {
                    return liveVideos[liveVideos.Length - 1].AvarageTimePerFrame;
                }
                else
                {
                    return new TimeSpan(0);
                }
            }
        }

        /// <summary>
        /// Example: an average of 0.04 s per frame gives 25; a zero average gives 0 instead of
        /// dividing by zero.
        /// </summary>
        public double ActualFPS
        {
            get
            {
                TimeSpan tmp = AvarageTimePerFrame;
                if (tmp.TotalSeconds > 0) { 
                    return 1 / AvarageTimePerFrame.TotalSeconds;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Example: at 25 fps with a 1280x480 combined frame of 1,843,200 bytes this is 25 *
        /// 1,843,200 / 1,048,576, about 43.9.
        /// </summary>
        public double MegabytesPerSecond
        {
            get
            {
                if (Data != null)
                {
                    return ActualFPS * Data.Length / (1024 * 1024);
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Floating-point divisors keep the fraction: 1,843,200 bytes give about 1.76.
        /// </summary>
        public double MegabytesPerFrame
        {
            get
            {
                if (Data != null)
                {
                    return Data.Length / (1024.0 * 1024.0);
                }
                else
                {
                    return 0;
                }
            }
        }
                
        /// <summary>
        /// Front buffer for consumers; it is overwritten only as a whole, from tmpData, inside the
        /// locked copy.
        /// </summary>
        public byte[] Data { get; protected set; }
        public int Count { get { return liveVideos.Length; } }

        /// <summary>
        /// Back buffer that all cameras write into at the same time, each into its own column.
        /// </summary>
        byte[] tmpData;

        /// <summary>
        /// Reused for every raised event so nothing is allocated per frame.
        /// </summary>
        private EventArgs dummyEventArgs = new EventArgs();
        public event EventHandler CurrentTimeInvalidated;

        public MultiCameraControlProperty Exposure { get; protected set; }

        public MultiCameraControlProperty Gain { get; protected set; }
        public MultiCameraControlProperty Brightness { get; protected set; }
        public MultiCameraControlProperty Contrast { get; protected set; }
        public MultiCameraControlProperty WhiteBalance { get; protected set; }

        /// <summary>
        /// Entry i is the camera placed in column i; a changed order takes effect at the next
        /// SetColumnOffsets, which runs after each combined frame.
        /// </summary>
        public List<int> Indices {get;protected set;}

        /// <summary>
        /// The order matters: the shared graph must exist before cameras are added, camera sizes
        /// must be known before the combined size is derived, and the buffers must exist before
        /// offsets are assigned.
        /// </summary>
        public CombinedLiveVideo2(List<DsDevice> devices, int width, int height, int fps)
        {
            filterGraph2 = (IFilterGraph2)new FilterGraph();
            icgb2 = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
            int hr = icgb2.SetFiltergraph((IGraphBuilder)filterGraph2);
            DsError.ThrowExceptionForHR(hr);

            mediaControl = filterGraph2 as IMediaControl;
            mediaEventEx = filterGraph2 as IMediaEventEx;

            List<BufferedLiveVideo2> videos = new List<BufferedLiveVideo2>();
            int i = 0;
            for(i = 0;i<devices.Count;i++) {
                videos.Add(new BufferedLiveVideo2(devices[i], filterGraph2, icgb2, compressorDevice, aviMuxFilter, width, height, fps));
            }
            liveVideos = videos.ToArray();

            // Each column is as wide as the widest camera, and the image is as tall as the
            // tallest. Example: two 640x480 cameras give 1280x480, a CombinedStride of 3840 and a
            // 1,843,200-byte buffer.
            int tmpWidth = 0, tmpHeight = 0;
            for(i=0;i<liveVideos.Length;i++) {
                tmpWidth = Math.Max(liveVideos[i].Width, tmpWidth);
                tmpHeight = Math.Max(liveVideos[i].Height, tmpHeight);
            }

            Width = tmpWidth * liveVideos.Length;
            Height = tmpHeight;

            Data = new byte[Width * Height * 3];
            tmpData = new byte[Data.Length];
            
            Indices = new List<int>();
            for (i = 0; i < liveVideos.Length; i++)
            {
                liveVideos[i].Data = tmpData;
                liveVideos[i].CombinedStride = Width * 3;
                Indices.Add(i);
            }

            SetColumnOffsets();

            // Fallback of 10,000,000 ticks per second divided by fps (30 gives 333,333 ticks),
            // replaced by the last camera's own value when there is a camera.
            TimePerFrame = new TimeSpan(10000000L / fps);

            // Only the last camera is subscribed, so there is one combined update per frame of
            // that camera.
            if (liveVideos.Length > 0)
            {
                liveVideos[liveVideos.Length - 1].CurrentTimeInvalidated += new EventHandler(LastLiveVideo_CurrentTimeInvalidated);
                TimePerFrame = liveVideos[liveVideos.Length - 1].TimePerFrame;
            }

            Exposure = new MultiCameraControlProperty(CameraControlProperty.Exposure, liveVideos);
            Gain = new MultiCameraControlProperty(VideoProcAmpProperty.Gain, liveVideos);
            Brightness = new MultiCameraControlProperty(VideoProcAmpProperty.Brightness, liveVideos);
            Contrast = new MultiCameraControlProperty(VideoProcAmpProperty.Contrast, liveVideos);
            WhiteBalance = new MultiCameraControlProperty(VideoProcAmpProperty.WhiteBalance, liveVideos);
        }
        /// <summary>
        /// Every column gets the same width, Width / Count, so a narrower camera leaves its
        /// column's right edge untouched. Example: with Indices [1, 0] and a width of 1280 over two
        /// cameras, camera 1 gets offset 0 and camera 0 gets offset 1920.
        /// </summary>
        public void SetColumnOffsets()
        {
            for (int i = 0; i < liveVideos.Length; i++)
            {
                int columnWidth = Width / liveVideos.Length;
                liveVideos[Indices[i]].ColumnOffset = i * columnWidth * 3;
            }
        }
        private void LastLiveVideo_CurrentTimeInvalidated(object sender, EventArgs e)
        {
            SampleTime = liveVideos[liveVideos.Length - 1].SampleTime;

            // Once the last camera has counted more than about a minute of frames, every camera's
            // index is reset together, so the differences used by GetDroppedFrames stay
            // comparable.
            if (liveVideos[liveVideos.Length - 1].LastFrameIndex > ActualFPS * 60)
            {
                for (int i = 0; i < liveVideos.Length; i++)
                {
                    liveVideos[i].ResetFrameIndex();
                }
            }
            try
            {
                // Taking every camera's lock, in index order, keeps any camera from copying rows
                // while the back buffer is snapshotted, so Data receives no partly copied frame.
                for (int i = 0; i < Count; i++)
                {
                    System.Threading.Monitor.Enter(liveVideos[i].SynchRoot);
                }
                Array.Copy(tmpData, Data, Data.Length);
                // Offsets are refreshed while the locks are still held, so a changed Indices order
                // applies from each camera's next frame.
                SetColumnOffsets();
            }
            finally
            {
                for (int i = 0; i < Count; i++)
                {
                    System.Threading.Monitor.Exit(liveVideos[i].SynchRoot);
                }
            }
            // Raised after the locks are released, so handlers reading Data do not block the
            // cameras.
            OnCurrentTimeInvalidated();
        }
        protected virtual void OnCurrentTimeInvalidated()
        {
            if (CurrentTimeInvalidated != null)
            {
                CurrentTimeInvalidated(this, dummyEventArgs);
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
        private void ConfigureCompression()
        {
            DsDevice[] compressorDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoCompressorCategory);
            for (int i = 0; i < compressorDevices.Length; i++)
            {
                if (compressorDevices[i].Name.ToLowerInvariant().Contains("xvid"))
                {
                    compressorDevice = compressorDevices[i];
                }
            }

            IFileSinkFilter fileSinkFilter;
            string AviPath = @"d:\Users\recuser\Documents\VideoRecorderTest\test.avi";
            int hr = icgb2.SetOutputFileName(MediaSubType.Avi, AviPath, out aviMuxFilter, out fileSinkFilter);
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Counts how far a camera lags the camera with the highest frame index. Example: indices
        /// 120, 117 and 120 give 3 for the second camera and 0 for the others.
        /// </summary>
        public long GetDroppedFrames(int cameraIndex)
        {
            long maxIndex = 0;
            int i;
            for (i = 0; i < liveVideos.Length; i++)
            {
                maxIndex = Math.Max(liveVideos[i].LastFrameIndex, maxIndex);
            }
            long rVal = maxIndex - liveVideos[cameraIndex].LastFrameIndex;
            return rVal;
        }
        public double GetActualFPS(int cameraIndex)
        {
            return liveVideos[cameraIndex].ActualFPS;
        }
        /// <summary>
        /// Gives a camera's latest sample time relative to camera 0, in frames. Example: a 0.05 s
        /// lead at 0.0333 s per frame gives 1.5; a negative value means the camera is behind.
        /// </summary>
        public double GetSyncOffsetInFrames(int cameraIndex)
        {
            TimeSpan device1Time = liveVideos[cameraIndex].SampleTime;
            double dif = device1Time.TotalSeconds - liveVideos[0].SampleTime.TotalSeconds;
            double framesDif = TimePerFrame.TotalSeconds;
            return dif / framesDif;
        }

        /// <summary>
        /// Stops the shared graph first, so no frame callback runs while cameras are disposed.
        /// </summary>
        public void Dispose()
        {
            Stop();

            for (int i = 0; i < liveVideos.Length; i++)
            {
                liveVideos[i].Dispose();
            }
            Marshal.ReleaseComObject(filterGraph2);
            Marshal.ReleaseComObject(icgb2);
        }

        /// <summary>
        /// Camera that writes each frame into its column of the shared back buffer instead of
        /// keeping it separately.
        /// </summary>
        private sealed class BufferedLiveVideo2 : LiveVideo2
        {
            public const int BytesPerPixel = 3;

            /// <summary>
            /// Data is the shared back buffer, CombinedStride its row length in bytes, and
            /// ColumnOffset the byte position of this camera's column in each row; the owning class
            /// sets all three.
            /// </summary>
            public byte[] Data;
            public int CombinedStride;
            public int ColumnOffset;
            /// <summary>
            /// Held for a whole frame copy; the owner takes every camera's lock while snapshotting.
            /// </summary>
            public readonly object SynchRoot = new object();

            private EventArgs dummyEventArgs = new EventArgs();
            public event EventHandler CurrentTimeInvalidated;

            public BufferedLiveVideo2(DsDevice device, IFilterGraph2 filterGraph2, ICaptureGraphBuilder2 icgb2, DsDevice compressorDevice, IBaseFilter aviMuxFilter, int width, int height, int fps)
                : base(device, filterGraph2, icgb2, compressorDevice, aviMuxFilter, width, height, fps) { }

            /// <summary>
            /// Copies Height rows of Width * 3 bytes from the source, with row i going to i *
            /// CombinedStride + ColumnOffset. Example: with CombinedStride 3840 and offset 1920,
            /// row 2 lands at byte 9600.
            /// </summary>
            protected override void OnNewFrame(IntPtr pBuffer, int bufferLen)
            {
                if (Data != null)
                {
                    int fromStride = Width * BytesPerPixel;
                    long rawPtr = pBuffer.ToInt64();
                    lock (SynchRoot)
                    {
                        for (int i = 0; i < Height; i++)
                        {
                            IntPtr source = new IntPtr(rawPtr);

                            int from = CombinedStride * i;
                            int to = from + ColumnOffset;
                            Marshal.Copy(source, Data, to, fromStride);

                            rawPtr += fromStride;
                        }
                    }
                }
                // Raised even when Data is null, so the owner's timing and index bookkeeping still
                // runs.
                if (CurrentTimeInvalidated != null)
                {
                    CurrentTimeInvalidated(this, dummyEventArgs);
                }
            }
        }
    }
}
