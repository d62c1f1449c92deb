/*
 * Top-level recorder settings: compression, timing, rotation and output folder, plus collections
 * of cameras and gyro devices and optional video mode and sound settings. Each setter and each
 * change to either collection calls OnModified. The children listed in ChildSettings then have
 * their Modified events hooked, so an edit deep inside a camera or device also flags this object.
 * The constructor applies defaults and then clears the flag, so a new instance starts out
 * unmodified.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using cymeRo.Core;

namespace cymeRo.Recorder.Settings
{
    public class RecorderSettings : SettingsBase
    {
        private VideoModeSettings[] videoMode;
        private SoundSettings sound;
        private int backgroundDuration;
        private int backgroundDelay;
        private string outputFolder;
        private readonly ObservableCollection<CameraSettings> cameras = new ObservableCollection<CameraSettings>();
        private readonly ObservableCollection<GyroDeviceSettings> gyroDevices = new ObservableCollection<GyroDeviceSettings>();
        private int recordDelay;
        private CompressionMethod colorCompressionMethod;
        private int jpegQuality;
        private CompressionMethod depthCompressionMethod;
        private int videoRotationDegrees;

        public RecorderSettings()
        {
            // The handlers are attached before the default assignments below, and from then on any
            // collection change marks the whole settings object modified.
            cameras.CollectionChanged += cameras_CollectionChanged;
            gyroDevices.CollectionChanged += gyroDevices_CollectionChanged;
            DepthCompressionMethod = CompressionMethod.None;
            ColorCompressionMethod = CompressionMethod.None;
            JpegQuality = CompressionOptions.DefaultJpeqQuality;
            VideoRotationDegrees = 0;
            // Runs last so the defaults above do not count as changes; it also clears the flag on
            // every child listed by ChildSettings.
            MarkAsNonModified();
        }

        private void cameras_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnModified();
        }

        private void gyroDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnModified();
        }

        /// <summary>
        /// Children are listed as cameras, then gyro devices, then video modes, then sound; a null
        /// VideoMode array or a null Sound is skipped. The list is rebuilt on each enumeration, so
        /// children added later are picked up the next time this object calls OnModified.
        /// </summary>
        protected override IEnumerable<SettingsBase> ChildSettings
        {
            get
            {
                foreach (CameraSettings camera in Cameras)
                {
                    yield return camera;
                }
                foreach (GyroDeviceSettings gyroDevice in GyroDevices)
                {
                    yield return gyroDevice;
                }
                if (VideoMode != null)
                {
                    foreach (VideoModeSettings videoModeSettings in VideoMode)
                    {
                        yield return videoModeSettings;
                    }
                }
                if (Sound != null)
                {
                    yield return Sound;
                }
            }
        }

        /// <summary>
        /// XmlSerializer fills this read-only collection by adding items to it. Each add fires
        /// CollectionChanged, so loaded settings show as modified until MarkAsNonModified is
        /// called.
        /// </summary>
        [System.Xml.Serialization.XmlArray]
        public ObservableCollection<CameraSettings> Cameras
        {
            get { return cameras; }
        }

        [System.Xml.Serialization.XmlArray]
        public ObservableCollection<GyroDeviceSettings> GyroDevices
        {
            get { return gyroDevices; }
        }

        /// <summary>
        /// Assigning a new array raises Modified, but writing an element into the existing array
        /// does not.
        /// </summary>
        public VideoModeSettings[] VideoMode
        {
            get { return videoMode; }
            set { videoMode = value; OnModified(); }
        }

        public SoundSettings Sound
        {
            get { return sound; }
            set { sound = value; OnModified(); }
        }

        public int BackgroundDuration
        {
            get { return backgroundDuration; }
            set { backgroundDuration = value; OnModified(); }
        }

        public int BackgroundDelay
        {
            get { return backgroundDelay; }
            set { backgroundDelay = value; OnModified(); }
        }

        public string OutputFolder
        {
            get { return outputFolder; }
            set { outputFolder = value; OnModified(); }
        }
        public int RecordDelay
        {
            get { return recordDelay; }
            set { recordDelay = value; OnModified(); }
        }

        public CompressionMethod ColorCompressionMethod
        {
            get { return colorCompressionMethod; }
            set { colorCompressionMethod = value; OnModified(); }
        }

        public int JpegQuality
        {
            get { return jpegQuality; }
            set { jpegQuality = value; OnModified(); }
        }
        public CompressionMethod DepthCompressionMethod
        {
            get { return depthCompressionMethod; }
            set { depthCompressionMethod = value; OnModified(); }
        }

        public int VideoRotationDegrees
        {
            get { return videoRotationDegrees; }
            set { videoRotationDegrees = value; OnModified(); }
        }

    }
}
