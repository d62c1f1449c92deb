/*
 * Reads a recording file once to gather summary facts for display: file size, duration, capture
 * time, which sensor kinds it holds, the largest per-track list counts, and a thumbnail. Construct
 * it with the file path and a UI dispatcher, then call Load, which fills the privately set
 * properties and getter methods that callers read afterwards. Load reads header values first, then
 * calls LoadStreamInfo before LoadThumbnail, because the thumbnail step picks its track from the
 * HasDepth and HasColor flags. A missing file or any exception sets the failure flag instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using cytaRia;

namespace cymeRo.Records
{
    internal sealed class RecordInfoLoader
    {
        // Fields
        private static readonly TraceWriter trace = new TraceWriter(typeof(RecordInfoLoader));

        private readonly string fileName;

        /// <summary>
        /// LoadThumbnail uses this dispatcher so that the BitmapSource is created on the
        /// dispatcher's thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// Backing field of HasLoadFailed; it stays false until Load meets a missing file or an
        /// exception, and Load never sets it back to false.
        /// </summary>
        private bool ozq;

        private long fileSize;

        private TimeSpan duration;

        private DateTime recordDate;

        /// <summary>
        /// Largest frame-list count among color and depth tracks, or 0 when there are none.
        /// </summary>
        private int maxProfileCount;

        private bool hasColor;

        private bool hasDepth;

        /// <summary>
        /// Backing field of GetGyroProfileCount: the largest frame-list count among gyro tracks, or
        /// 0 if there are none.
        /// </summary>
        private int ozx;

        private bool hasSound;

        /// <summary>
        /// Backing field of Thumbnail; it stays null if LoadThumbnail returns early or the frame
        /// data is not ready.
        /// </summary>
        private BitmapSource ozz;

        // Methods
        public RecordInfoLoader(string fileName, Dispatcher dispatcher)
        {
            this.fileName = fileName;
            this._dispatcher = dispatcher;
        }

        // Properties
        public string FileName => fileName;

        /// <summary>
        /// Значение true, если при загрузке информации о записи появилась ошибка
        /// </summary>
        public bool HasLoadFailed()
        {
            return ozq;
        }

        private void SetLoadFailed(bool value)
        {
            ozq = value;
        }

        public long FileSize
        {
            get { return fileSize; }
            private set { fileSize = value; }
        }

        public TimeSpan Duration
        {
            get
            {
                return duration;
            }
            private set
            {
                duration = value;
            }
        }

        public DateTime GetRecordedAt()
        {
            return recordDate;
        }

        private void SetRecordedAt(DateTime value)
        {
            recordDate = value;
        }

        public int GetMaxProfileCount()
        {
            return maxProfileCount;
        }

        private void SetMaxProfileCount(int value)
        {
            maxProfileCount = value;
        }

        public bool HasColor
        {
            get
            {
                return hasColor;
            }
            private set
            {
                hasColor = value;
            }
        }

        public bool HasDepth
        {
            get
            {
                return hasDepth;
            }
            private set
            {
                hasDepth = value;
            }
        }

        public int GetGyroProfileCount()
        {
            return ozx;
        }

        private void SetGyroProfileCount(int value)
        {
            ozx = value;
        }

        public bool GetHasSound()
        {
            return hasSound;
        }

        private void SetHasSound(bool value)
        {
            hasSound = value;
        }

        public BitmapSource Thumbnail
        {
            get
            {
                return ozz;
            }
            private set
            {
                ozz = value;
            }
        }

        // Methods
        public void Load()
        {
            try
            {
                if (!System.IO.File.Exists(fileName))
                {
                    // The file is not opened, so every other value keeps its default.
                    trace.Information(EncryptedResourceLoader.GetString(382298600), new object[] { fileName });
                    SetLoadFailed(true);
                }
                else
                {
                    using (System.IO.FileStream stream = System.IO.File.OpenRead(fileName))
                    using (FrameReader reader = new FrameReader(stream, false))
                    {
                        this.FileSize = stream.Length;
                        // Frame count divided by frames per second, for example 300 frames at 30
                        // per second gives 10 seconds.
                        this.Duration = TimeSpan.FromSeconds(reader.FrameCount / reader.GetRecordingInfo().FramesPerSecond);
                        // ToLocalTime converts the capture time to local time for display; a value
                        // already marked Local is returned unchanged.
                        SetRecordedAt(reader.GetCaptureTime().ToLocalTime());
                        // Must run before LoadThumbnail, which reads the HasDepth and HasColor
                        // flags set here.
                        LoadStreamInfo(reader);
                        LoadThumbnail(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures anywhere in the read, including inside LoadStreamInfo or LoadThumbnail,
                // are logged with the file name and exception; values assigned before the failure
                // remain set.
                trace.Warning(EncryptedResourceLoader.GetString(382298370), new object[] { fileName, ex });
                SetLoadFailed(true);
            }
        }

        private void LoadStreamInfo(IFrameSource reader)
        {
            // Each flag is true when at least one frame entry has that sensor type.
            this.HasColor = reader.GetRecordingInfo().GetFrameEntries().Any(bk => bk.GetFrameInfo() == SensorType.Color);
            this.HasDepth = reader.GetRecordingInfo().GetFrameEntries().Any(bk => bk.GetFrameInfo() == SensorType.Depth);
            SetHasSound(reader.GetRecordingInfo().GetFrameEntries().Any(bk => bk.GetFrameInfo() == SensorType.Sound));
            // Casting to int? makes Max return null on an empty sequence instead of throwing, and
            // GetValueOrDefault turns that into 0; for example, a color entry with 2 lists and a
            // depth entry with 3 give 3.
            SetMaxProfileCount(reader.GetRecordingInfo().GetFrameEntries()
                .Where(bk => bk.GetFrameInfo() == SensorType.Color || bk.GetFrameInfo() == SensorType.Depth)
                .Max(bk => (int?)bk.GetFrameList().Count()).GetValueOrDefault());
            SetGyroProfileCount(reader.GetRecordingInfo().GetFrameEntries()
                .Where(bk => bk.GetFrameInfo() == SensorType.Gyro)
                .Max(bk => (int?)bk.GetFrameList().Count()).GetValueOrDefault());
        }

        private void LoadThumbnail(IFrameSource reader)
        {
            // No thumbnail is made for an empty recording or for one with neither depth nor color.
            if (reader.FrameCount == 0 || !HasDepth && !HasColor)
            {
                return;
            }

            // Depth is preferred when both depth and color exist.
            SensorType kind = HasDepth ? SensorType.Depth : SensorType.Color;
            // Pairs each entry with its position; First finds a match here because the flag for
            // kind was true, and the position selects the same channel in the frame reader's list.
            Pair8<IFrameSourceInfo, int> track = reader.GetRecordingInfo().GetFrameEntries()
                .Select((trk, mid) => new Pair8<IFrameSourceInfo, int>(trk, mid))
                .First(lhe => lhe.GetFirst().GetFrameInfo() == kind);
            IChildrenProvider channel = reader.GetFrameReader().GetFrameList().ElementAt(track.GetSecond());
            CodecFactory factory = new CodecFactory(ServiceLocator.GetService<IConverterFactory>());
            // Creates the source for that track index from the track's first frame list and the
            // channel's first child, then casts the result to DeviceSource.
            DeviceSource device = (DeviceSource)factory.Create(
                track.GetSecond(),
                0,
                track.GetFirst().GetFrameList().First(),
                channel.GetChildren().First(),
                true);
            // Asks for the middle frame, for example index 50 of 101 frames; the return value is
            // ignored, and the thumbnail is built only if GetFrameData then reports ready.
            reader.IsFrameAvailable(reader.FrameCount / 2);
            if (reader.GetFrameData().IsReady())
            {
                BitmapFrameConverter converter = new BitmapFrameConverter();
                device.SetActiveSink(converter);
                device.SetDataReader(reader.GetFrameData());
                // Invoke runs synchronously on the dispatcher thread, so the bitmap is created on
                // the thread that owns it in WPF, and Load returns only after Thumbnail is set.
                this._dispatcher.Invoke(new Action(delegate
                {
                    Thumbnail = converter.CreateBitmap();
                }));
            }
        }
    }
}
