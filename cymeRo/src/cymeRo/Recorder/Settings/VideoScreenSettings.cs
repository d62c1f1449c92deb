/*
 * Holds two camera display options, whether to mirror the image and how video channels are laid
 * out. Each setter stores its value and calls the inherited OnModified, even when the value is
 * unchanged.
 */
using zensaNix.VideoPanel;

namespace cymeRo.Recorder.Settings
{
    public class VideoScreenSettings : SettingsBase
    {
        #region Fields
        private bool mirror;
        private VideoScreenLayout layout;
        #endregion

        #region Properties
        /// <summary>
        /// Флаг, указывающий, зеркалить ли изображение с камеры
        /// </summary>
        public bool Mirror
        {
            get { return mirror; }
            set { mirror = value; OnModified(); }
        }

        /// <summary>
        /// Компоновка видеоканалов
        /// </summary>
        public VideoScreenLayout Layout
        {
            get { return layout; }
            set { layout = value; OnModified(); }
        }
        #endregion
    }
}
