/*
 * Merges the frames of several capture devices side by side into one 24-bit image buffer. Each
 * device gets a BufferedLiveVideo whose frame callback copies its rows into a shared staging array
 * at that device's own column offset, holding only its own lock. When the last device in the array
 * reports a frame, the handler takes every device's lock, copies the staging array into the public
 * Data buffer, re-applies the column order from Indices and raises CurrentTimeInvalidated. Run,
 * Stop and Dispose forward to each device in turn, and the property controls are built over all
 * devices.
 */
using System;
using System.Collections.Generic;
using DirectShowLib;
using System.Windows.Threading;
using System.Threading;
using System.Windows;

namespace cymeRo
{
    class CombinedLiveVideo : IDisposable
    {
        /// <summary>
        /// Camera whose frame callback writes straight into its slice of the combined staging
        /// array. The owner sets Data to the same array for every camera, plus CombinedStride and
        /// ColumnOffset, after construction. Until Data is set, frames only raise the event.
        /// </summary>
        private class BufferedLiveVideo : LiveVideo
        {
            public const int BytesPerPixel = 3;
            public byte[] Data;
            public int CombinedStride;
            public int ColumnOffset;

            /// <summary>
            /// Held while rows are written, so the composer cannot copy this camera's slice or
            /// change its ColumnOffset in the middle of a frame.
            /// </summary>
            public readonly object SynchRoot = new object();

            public event EventHandler CurrentTimeInvalidated;
            EventArgs dummyEventArgs = new EventArgs();

            public BufferedLiveVideo(DsDevice device, int width, int height, int fps)
                : base(device, width, height, fps)
            {
            }

            /// <summary>
            /// Reads Height rows of Width*3 bytes back to back from the native buffer and writes
            /// row i at CombinedStride*i + ColumnOffset. Example: for two 640x480 cameras
            /// CombinedStride is 3840, so row 10 of the camera in slot 1 starts at 38400 + 1920.
            /// </summary>
            protected override void OnNewFrame(IntPtr pBuffer, int bufferLen)
            {
                if (this.Data != null)
                {
                    int stride = this.Width * 3;
                    long pBufferAddress = pBuffer.ToInt64();
                    lock (this.SynchRoot)
                    {
                        for (int i = 0; i < this.Height; i++)
                        {
                            IntPtr startOfRow = new IntPtr(pBufferAddress);
                            int indexInCombinedData = this.CombinedStride * i;
                            int offsetIndex = indexInCombinedData + this.ColumnOffset;

                            System.Runtime.InteropServices.Marshal.Copy(
                                startOfRow, this.Data, offsetIndex, stride);

                            // Next row
                            pBufferAddress += stride;
                        }
                    }
                }

                // Raised whether or not Data was set, so the owner hears about every frame.
                if (this.CurrentTimeInvalidated != null)
                {
                    this.CurrentTimeInvalidated(this, this.dummyEventArgs);
                }
            }
        }

        public int Width { get; protected set; }
        public int Height { get; protected set; }
        public TimeSpan TimePerFrame { get; protected set; }

        public TimeSpan SampleTime { get; protected set; }

        /// <summary>
        /// Appends one "Camera n: name" entry per device in array order, numbering from 1, each
        /// followed by padding spaces.
        /// </summary>
        public string Names
        {
            get
            {
                string names = "";
                for (int i = 0; i < this.liveVideos.Length; i++)
                {
                    names += "Camera " + (i + 1) + ": " + this.liveVideos[i].Name + "        ";
                }
                return names;
            }
        }

        /// <summary>
        /// Uses only the last device's measured interval, the same device whose frames trigger
        /// composition; zero when there are no devices.
        /// </summary>
        public TimeSpan AvarageTimePerFrame
        {
            get
            {
                if (this.liveVideos.Length > 0)
                {
                    return this.liveVideos[this.liveVideos.Length - 1].AvarageTimePerFrame;
                }
                else
                {
                    return new TimeSpan(0);
                }
            }
        }
        public double ActualFPS
        {
            get
            {
                if (this.AvarageTimePerFrame.TotalSeconds > 0)
                {
                    return 1 / this.AvarageTimePerFrame.TotalSeconds;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Composed frame size times the measured rate, in binary megabytes. Example: two 640x480
        /// cameras give 1,843,200 bytes, so at 30 fps this is about 52.7.
        /// </summary>
        public double MegabytesPerSecond
        {
            get
            {
                if (this.Data != null)
                {
                    double megabytesPerSecond = this.ActualFPS * this.Data.Length / (1024 * 1024);
                    return megabytesPerSecond;
                }
                else
                {
                    return 0;
                }
            }
        }
        public double MegabytesPerFrame
        {
            get
            {
                if (this.Data != null)
                {
                    return 1.0 * this.Data.Length / (1024 * 1024);
                }
                else
                {
                    return 0;
                }
            }
        }

        public byte[] Data { get; protected set; }
        public int Count { get { return this.liveVideos.Length; } }

        public event EventHandler CurrentTimeInvalidated;

        EventArgs dummyEventArgs = new EventArgs();

        public MultiCameraControlProperty Exposure { get; protected set; }
        public MultiCameraControlProperty Gain { get; protected set; }
        public MultiCameraControlProperty Brightness { get; protected set; }
        public MultiCameraControlProperty Contrast { get; protected set; }
        public MultiCameraControlProperty WhiteBalance { get; protected set; }

        public List<int> Indices { get; protected set; }

        /// <summary>
        /// Sizes the combined image from the largest width and height that any camera negotiated.
        /// The width is that maximum times the camera count, so every camera gets an equal column
        /// slot. Example: 640x480 and 320x240 cameras give a 1280x480 image.
        /// </summary>
        public CombinedLiveVideo(List<DsDevice> devices, int width, int height, int fps)
        {
            var items = new List<BufferedLiveVideo>();
            for (int i = 0; i < devices.Count; i++)
            {
                var camera = new BufferedLiveVideo(devices[i], width, height, fps);
                items.Add(camera);
            }
            this.liveVideos = items.ToArray();

            int maxWidth = 0;
            int maxHeight = 0;
            for (int i = 0; i < this.liveVideos.Length; i++)
            {
                maxWidth = Math.Max(this.liveVideos[i].Width, maxWidth);
                maxHeight = Math.Max(this.liveVideos[i].Height, maxHeight);
            }
            this.Width = maxWidth * this.liveVideos.Length;
            this.Height = maxHeight;
            this.Data = new byte[this.Width * this.Height * 3];
            // Cameras write only into this staging array. Data changes only through the bulk copy
            // in the last camera's handler.
            this.tmpData = new byte[this.Data.Length];

            this.Indices = new List<int>();
            for (int i = 0; i < this.liveVideos.Length; i++)
            {
                this.liveVideos[i].Data = this.tmpData;
                this.liveVideos[i].CombinedStride = this.Width * 3;
                // Starts as the identity order; image slot i shows camera Indices[i].
                this.Indices.Add(i);
            }
            SetColumnOffsets();

            // Fallback interval in ticks, needing a non-zero fps; 30 fps gives 333,333. It is
            // replaced by the last camera's own value when there is one.
            this.TimePerFrame = new TimeSpan(TimeSpan.TicksPerSecond / fps);
            if (this.liveVideos.Length > 0)
            {
                // Only the last camera drives composition; the other cameras' latest rows are
                // picked up whenever it delivers a frame.
                this.liveVideos[this.liveVideos.Length - 1].CurrentTimeInvalidated += LastLiveVideo_CurrentTimeInvalidated;
                this.TimePerFrame = this.liveVideos[this.liveVideos.Length - 1].TimePerFrame;
            }

            this.Exposure = new MultiCameraControlProperty(CameraControlProperty.Exposure, this.liveVideos);
            this.Gain = new MultiCameraControlProperty(VideoProcAmpProperty.Gain, this.liveVideos);
            this.Brightness = new MultiCameraControlProperty(VideoProcAmpProperty.Brightness, this.liveVideos);
            this.Contrast = new MultiCameraControlProperty(VideoProcAmpProperty.Contrast, this.liveVideos);
            this.WhiteBalance = new MultiCameraControlProperty(VideoProcAmpProperty.WhiteBalance, this.liveVideos);
        }

        /// <summary>
        /// Gives camera Indices[i] the byte offset of slot i, each slot being Width/Count pixels
        /// wide. Indices must hold Count entries with each camera index once, otherwise some camera
        /// keeps its old offset. It is re-run under all locks on every composed frame, so a
        /// reordered Indices takes effect from the next frame on.
        /// </summary>
        public void SetColumnOffsets()
        {
            for (int i = 0; i < this.liveVideos.Length; i++)
            {
                int maxWidth = this.Width / this.liveVideos.Length;
                this.liveVideos[this.Indices[i]].ColumnOffset = i * maxWidth * 3;
            }
        }

        /// <summary>
        /// Locking every camera stops all of them from writing while the staging array is copied
        /// and the offsets are re-applied. The locks are taken in array order, and subscribers are
        /// notified only after all of them are released.
        /// </summary>
        private void LastLiveVideo_CurrentTimeInvalidated(object sender, EventArgs e)
        {
            this.SampleTime = this.liveVideos[this.liveVideos.Length - 1].SampleTime;
            try
            {
                for (int i = 0; i < this.Count; i++) { Monitor.Enter(this.liveVideos[i].SynchRoot); }
                Array.Copy(this.tmpData, this.Data, this.Data.Length);
                this.SetColumnOffsets();
            }
            finally
            {
                for (int i = 0; i < this.Count; i++) { Monitor.Exit(this.liveVideos[i].SynchRoot); }
            }
            this.OnCurrentTimeInvalidated();
        }
        protected virtual void OnCurrentTimeInvalidated()
        {
            if (this.CurrentTimeInvalidated != null)
            {
                this.CurrentTimeInvalidated(this, this.dummyEventArgs);
            }
        }

        /// <summary>
        /// One entry per device, in the order of the constructor's list; the last entry is the
        /// composition trigger.
        /// </summary>
        BufferedLiveVideo[] liveVideos;

        byte[] tmpData;

        public void Run()
        {
            for (int i = 0; i < this.liveVideos.Length; i++)
            {
                this.liveVideos[i].Run();
            }
        }

        public void Stop()
        {
            for (int i = 0; i < this.liveVideos.Length; i++)
            {
                this.liveVideos[i].Stop();
            }
        }

        public void Dispose()
        {
            for (int i = 0; i < this.liveVideos.Length; i++)
            {
                this.liveVideos[i].Dispose();
            }
        }

    }
}
