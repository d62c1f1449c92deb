using System;
using cymeRo.Base;
using cymeRo.Base.VideoSource;
using cymeRo.ViewModel;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// A camera of the device list: chosen for recording or not, its properties, and while the
    /// recorder runs its screen, place among the screens and statistics.
    /// </summary>
    internal sealed class CameraViewModel : DevicePropertiesContextImpl, IDeviceWithScreenViewModel
    {
        private readonly IVideoSource source;
        private bool isEnabled;
        private int index;
        private VideoScreenViewModel screen;
        private bool isScreenSelected;
        private bool isRecording;
        private bool isBroadcasting;
        private VideoStatisticsViewModel statistics;

        public CameraViewModel(IVideoSource source) : base(source)
        {
            this.source = source;
            this.source.StatusChanged += this.OnSourceStatusChanged;
        }

        public IVideoSource Source => this.source;

        ISourceBase IDeviceViewModel.Source => this.source;

        public string ModelName => this.source.ModelName;

        public bool IsEnabled
        {
            get { return this.isEnabled; }
            set
            {
                if (this.SetPropertyValue(value, ref this.isEnabled))
                {
                    this.IsDeviceEnabled = value;
                    this.RaiseEvent(this.IsEnabledChanged);
                }
            }
        }

        public event EventHandler IsEnabledChanged;

        public bool IsErrorStatus => this.source.Status == VideoSourceStatus.Error;

        public bool IsWarningStatus => !this.IsErrorStatus && this.source.ErrorMessage != null;

        public string Status => this.source.ErrorMessage;

        public event EventHandler IsErrorStatusChanged;

        public int Index
        {
            get { return this.index; }
            set { this.SetPropertyValue(value, ref this.index); }
        }

        /// <summary>
        /// The camera's screen while the recorder streams it; null otherwise.
        /// </summary>
        public VideoScreenViewModel Screen
        {
            get { return this.screen; }
            set { this.SetPropertyValue(value, ref this.screen, nameof(this.Screen), nameof(this.IsRecordingAndFullScreen), nameof(this.IsBroadcastingAndFullScreen)); }
        }

        IScreenControlsDataContext IDeviceWithScreenViewModel.Screen => this.screen;

        public bool IsScreenSelected
        {
            get { return this.isScreenSelected; }
            set { this.SetPropertyValue(value, ref this.isScreenSelected); }
        }

        public bool IsRecording
        {
            get { return this.isRecording; }
            set { this.SetPropertyValue(value, ref this.isRecording, nameof(this.IsRecording), nameof(this.IsRecordingAndFullScreen)); }
        }

        public bool IsRecordingAndFullScreen => this.isRecording && this.screen != null && this.screen.IsFullScreen;

        public bool IsBroadcasting
        {
            get { return this.isBroadcasting; }
            set { this.SetPropertyValue(value, ref this.isBroadcasting, nameof(this.IsBroadcasting), nameof(this.IsBroadcastingAndFullScreen)); }
        }

        public bool IsBroadcastingAndFullScreen => this.isBroadcasting && this.screen != null && this.screen.IsFullScreen;

        /// <summary>
        /// The live statistics of the camera while the recorder streams it; null otherwise.
        /// </summary>
        public VideoStatisticsViewModel Statistics
        {
            get { return this.statistics; }
            set { this.SetPropertyValue(value, ref this.statistics); }
        }

        private void OnSourceStatusChanged(object sender, EventArgs e)
        {
            this.OnPropertiesChanged(nameof(this.IsErrorStatus), nameof(this.IsWarningStatus), nameof(this.Status));
            this.RaiseEvent(this.IsErrorStatusChanged);
        }
    }
}
