/*
 * Keeps one SoundSettings record in step with microphone view models. Stored model name and device
 * path re-enable a matching microphone, and a microphone's IsEnabled changes write back to them.
 * Only microphones passed to StartManagingMicrophone are tracked. Settings are reached through the
 * host's AccessSettings, and the action runs only when the collection holds exactly one entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using cymeRo.Recorder.Settings;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>Requires settings of type <see cref="SoundSettings"/>.</summary>
    class MicrophoneSettingsManager
    {
        private readonly ISettingsManagementHost<MicrophoneViewModel, SoundSettings> host;

        public MicrophoneSettingsManager(ISettingsManagementHost<MicrophoneViewModel, SoundSettings> host)
        {
            this.host = host;
        }

        public void StartManagingMicrophone(MicrophoneViewModel mic)
        {
            mic.PropertyChanged += OnMicrophonePropertyChanged;
        }

        public void StopManagingMicrophone(MicrophoneViewModel mic)
        {
            mic.PropertyChanged -= OnMicrophonePropertyChanged;
        }

        public void ApplyToMicrophones(IEnumerable<MicrophoneViewModel> mics)
        {
            AccessSettings(settings => ApplyToMicrophones(mics, settings));
        }

        private void ApplyToMicrophones(IEnumerable<MicrophoneViewModel> mics, SoundSettings settings)
        {
            if (settings.IsEnabled)
            {
                // Only the first microphone matching both model name and device path is enabled;
                // with no match nothing changes, and other microphones are never disabled here.
                var enabled = mics.FirstOrDefault(m => m.ModelName == settings.ModelName && m.Source.DevicePath == settings.DevicePath);
                if (enabled != null)
                {
                    enabled.IsEnabled = true;
                }
            }
        }

        private void OnMicrophonePropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var mic = (MicrophoneViewModel)sender;
            // A microphone the host no longer manages unsubscribes itself on its next property
            // change, so settings are not touched for it.
            if (!host.IsManagingDevice(mic))
            {
                mic.PropertyChanged -= OnMicrophonePropertyChanged;
                return;
            }

            if (args.PropertyName == nameof(MicrophoneViewModel.IsEnabled))
            {
                OnMicrophoneIsEnabledChanged(mic);
            }
        }

        private void OnMicrophoneIsEnabledChanged(MicrophoneViewModel mic)
        {
            AccessSettings(settings => OnMicrophoneIsEnabledChanged(mic, settings));
        }

        private void OnMicrophoneIsEnabledChanged(MicrophoneViewModel mic, SoundSettings settings)
        {
            if (mic.IsEnabled)
            {
                // Enabling any microphone overwrites the stored identity, so the most recently
                // enabled one is kept.
                settings.ModelName = mic.ModelName;
                settings.DevicePath = mic.Source.DevicePath;
            }
            else if (settings.ModelName == mic.ModelName && settings.DevicePath == mic.Source.DevicePath)
            {
                // Disabling clears the stored identity only when it names this microphone;
                // disabling another one leaves settings as they are.
                settings.ModelName = null;
                settings.DevicePath = null;
            }
        }

        private void AccessSettings(Action<SoundSettings> action)
        {
            host.AccessSettings(settings => AccessSingleSettings(settings, action));
        }

        private static void AccessSingleSettings(ICollection<SoundSettings> settings, Action<SoundSettings> action)
        {
            // An empty collection skips the action; more than one entry makes SingleOrDefault
            // throw.
            var s = settings.SingleOrDefault();
            if (s != null)
            {
                action(s);
            }
        }
    }
}
