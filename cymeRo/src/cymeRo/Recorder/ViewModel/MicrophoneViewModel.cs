using System;
using cymeRo.Base;
using cymeRo.Base.SoundSource;
using zensaNix;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// A microphone of the device list. Enabling it only marks it chosen: the recorder streams it
    /// through its sound source bundle. Its status follows the source's status and message.
    /// </summary>
    internal sealed class MicrophoneViewModel : ViewModelBase, IDeviceViewModel, IDisposable
    {
        private readonly ISoundSource source;

        private bool isEnabled;

        public MicrophoneViewModel(ISoundSource source)
        {
            this.source = source;
            this.source.StatusChanged += this.OnSourceStatusChanged;
        }

        public void Dispose()
        {
            this.source.StatusChanged -= this.OnSourceStatusChanged;
        }

        public ISoundSource Source => this.source;

        ISourceBase IDeviceViewModel.Source => this.source;

        public string ModelName => this.source.ModelName;

        public bool IsEnabled
        {
            get { return this.isEnabled; }
            set
            {
                if (this.SetPropertyValue(value, ref this.isEnabled))
                    this.RaiseEvent(this.IsEnabledChanged);
            }
        }

        public event EventHandler IsEnabledChanged;

        public bool IsErrorStatus => this.source.Status == SoundSourceStatus.Error;

        /// <summary>
        /// Outside an error, the source's message is a warning.
        /// </summary>
        public bool IsWarningStatus => !this.IsErrorStatus && this.source.ErrorMessage != null;

        public string Status => this.source.ErrorMessage;

        public event EventHandler IsErrorStatusChanged;

        private void OnSourceStatusChanged(object sender, EventArgs e)
        {
            this.OnPropertiesChanged(nameof(this.IsErrorStatus), nameof(this.IsWarningStatus), nameof(this.Status));
            this.RaiseEvent(this.IsErrorStatusChanged);
        }
    }
}
