/*
 * Holds a video mode as flat, editable values: frame rate, a primary channel (format, width,
 * height) and an optional secondary channel. Each setter stores its value and then calls the
 * inherited OnModified. ToVideoMode builds a VideoMode from these values, and FromVideoMode does
 * the reverse. A round trip keeps the frame rate and both channel descriptors. When
 * HasSecondaryChannel is false, the secondary values stay stored but are ignored.
 */
using cymeRo.Base.VideoSource;

namespace cymeRo.Recorder.Settings
{
    public class VideoModeSettings : SettingsBase
    {
        #region Fields
        /// <summary>
        /// Backing fields with no validation. The three secondary fields matter only while
        /// hasSecondaryChannel is true.
        /// </summary>
        private int framesPerSecond;
        private bool hasSecondaryChannel;
        private VideoFormat primaryFormat;
        private int primaryWidth;
        private int primaryHeight;
        private VideoFormat secondaryFormat;
        private int secondaryWidth;
        private int secondaryHeight;
        #endregion

        #region Properties
        /// <summary>
        /// Желаемое количество кадров в секунду
        /// </summary>
        public int FramesPerSecond
        {
            get { return framesPerSecond; }
            // Any int is accepted, including zero or negative values, and OnModified runs even
            // when the new value equals the old one.
            set
            {
                framesPerSecond = value;
                OnModified();
            }
        }

        /// <summary>
        /// Наличие вторичного канала
        /// </summary>
        public bool HasSecondaryChannel
        {
            get { return hasSecondaryChannel; }
            set
            {
                hasSecondaryChannel = value;
                OnModified();
            }
        }

        /// <summary>
        /// Формат первичного канала
        /// </summary>
        public VideoFormat PrimaryFormat
        {
            get { return primaryFormat; }
            set
            {
                primaryFormat = value;
                OnModified();
            }
        }

        /// <summary>
        /// Ширина первичного канала
        /// </summary>
        public int PrimaryWidth
        {
            get { return primaryWidth; }
            set
            {
                primaryWidth = value;
                OnModified();
            }
        }

        /// <summary>
        /// Высота первичного канала
        /// </summary>
        public int PrimaryHeight
        {
            get { return primaryHeight; }
            set
            {
                primaryHeight = value;
                OnModified();
            }
        }

        /// <summary>
        /// Формат вторичного канала
        /// </summary>
        public VideoFormat SecondaryFormat
        {
            get { return secondaryFormat; }
            set
            {
                secondaryFormat = value;
                OnModified();
            }
        }

        /// <summary>
        /// Ширина вторичного канала
        /// </summary>
        public int SecondaryWidth
        {
            get { return secondaryWidth; }
            set
            {
                secondaryWidth = value;
                OnModified();
            }
        }

        /// <summary>
        /// Высота вторичного канала
        /// </summary>
        public int SecondaryHeight
        {
            get { return secondaryHeight; }
            set
            {
                secondaryHeight = value;
                OnModified();
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Преобразует настройки видеорежима в объект VideoMode
        /// </summary>
        public VideoMode ToVideoMode()
        {
            // The channel values are read through the properties, so the VideoMode reflects the
            // settings at the moment of the call.
            int fps = FramesPerSecond;
            ChannelDescriptor primaryDescriptor = new(PrimaryFormat, new VideoResolution(PrimaryWidth, PrimaryHeight));
            // Example: HasSecondaryChannel false with 640x480 stored gives a null secondary
            // descriptor, so the resulting mode has only the primary channel.
            ChannelDescriptor secondaryDescriptor =
                HasSecondaryChannel ? new ChannelDescriptor(SecondaryFormat, new VideoResolution(SecondaryWidth, SecondaryHeight)) : null;

            // The last constructor argument is passed as null, and FromVideoMode reads nothing
            // back for it, so these settings never carry it.
            return new VideoMode(fps, primaryDescriptor, secondaryDescriptor, null);
        }

        /// <summary>
        /// Возвращает объект настроек на основе указанного видеорежима
        /// </summary>
        /// <param name="mode">Видеорежим</param>
        /// <returns>Объект настроек, соответствующий указанному видеорежиму</returns>
        public static VideoModeSettings FromVideoMode(VideoMode mode)
        {
            // Requires mode, its PrimaryChannelDescriptor and that descriptor's Resolution to be
            // non-null, or a NullReferenceException is thrown. The initializer goes through the
            // setters, so OnModified fires five times here.
            var settings = new VideoModeSettings
            {
                FramesPerSecond = mode.FramesPerSecond,
                HasSecondaryChannel = mode.SecondaryChannelDescriptor != null,
                PrimaryFormat = mode.PrimaryChannelDescriptor.Format,
                PrimaryWidth = mode.PrimaryChannelDescriptor.Resolution.Width,
                PrimaryHeight = mode.PrimaryChannelDescriptor.Resolution.Height
            };
            // Secondary values are copied only when a secondary descriptor exists. Otherwise they
            // keep their defaults, and three more OnModified calls follow when they are copied.
            if (settings.HasSecondaryChannel)
            {
                settings.SecondaryFormat = mode.SecondaryChannelDescriptor.Format;
                settings.SecondaryWidth = mode.SecondaryChannelDescriptor.Resolution.Width;
                settings.SecondaryHeight = mode.SecondaryChannelDescriptor.Resolution.Height;
            }
            return settings;
        }

        #endregion
    }
}
