/*
 * Adapts one slave connection for display, turning its connection status, frame rate and
 * background evaluation into bindable properties. The constructor subscribes three handlers on the
 * connection, and Dispose removes the same three, so Dispose must be called to detach the view
 * model. Each handler posts its work to the main thread before raising change notifications.
 * Connection state is cached in two fields, while frame-rate and background values are read from
 * the connection each time a property is read.
 */
using System;
using System.Collections.Generic;
using cymeRo.ViewModel;
using zensaNix;
using SlaveStatus = cymeRo.Communication.Distributed.MainOperations.SlaveStatus;

namespace cymeRo.Recorder.ViewModel
{
    // Viewmodel for slave client
    internal class SlaveClientViewModel : ViewModelBase, IDisposable
    {
        private readonly SlaveConnection model;
        /// <summary>
        /// Expected rate for the session; NeedsAttentionToFrameRate compares the measured rate
        /// against it.
        /// </summary>
        private readonly double sessionFrameRate;

        private bool isConnected;
        private bool isEvaluatingBackground;

        public SlaveClientViewModel(SlaveConnection model, double sessionFrameRate)
        {
            this.model = model;
            this.sessionFrameRate = sessionFrameRate;

            model.AddStatusChanged(model_StatusChanged);
            model.AddFramesPerSecondChanged(model_FramesPerSecondChanged);
            model.AddBackgroundStatusChanged(model_BackgroundStatusChanged);

            // Reads the current status once, because status events raised before the subscription
            // above are not delivered here.
            IsConnected = model.Status != SlaveStatus.NotConnected;
        }

        public void Dispose()
        {
            model.RemoveStatusChanged(model_StatusChanged);
            model.RemoveFramesPerSecondChanged(model_FramesPerSecondChanged);
            model.RemoveBackgroundStatusChanged(model_BackgroundStatusChanged);
        }

        public string Name => model.GetSlaveInfo().HostName;

        /// <summary>
        /// A change in connection also notifies every property that depends on it, so statistics
        /// and background bindings refresh together.
        /// </summary>
        public bool IsConnected { get => isConnected; private set => SetPropertyValue(value, ref isConnected, nameof(IsConnected), nameof(ShowStatistics), nameof(FrameRate), nameof(NeedsAttentionToFrameRate), nameof(NeedsAttentionToBackgroundArea), nameof(BackgroundAreaPercents), nameof(BackgroundAreaKnown), nameof(BackgroundNotEvaluated)); }

        public bool IsEvaluatingBackground { get => isEvaluatingBackground; private set => SetPropertyValue(value, ref isEvaluatingBackground, nameof(IsEvaluatingBackground), nameof(ShowStatistics)); }

        public bool ShowStatistics => IsConnected && !IsEvaluatingBackground;

        /// <summary>
        /// Empty when disconnected, otherwise one decimal place: for example, 29.97 shows as
        /// "30.0".
        /// </summary>
        public string FrameRate => IsConnected ? model.FramesPerSecond.ToString("F1") : string.Empty;

        /// <summary>
        /// Flags a shortfall of more than 2 fps. For example, session 30 and measured 27.5 differ
        /// by 2.5 and are flagged, and a measured rate above the session rate is never flagged.
        /// </summary>
        public bool NeedsAttentionToFrameRate => IsConnected & sessionFrameRate - model.FramesPerSecond > 2.0;

        public bool BackgroundNotEvaluated => IsConnected && !model.GetBackgroundStatus().IsEvaluated;

        /// <summary>
        /// A missing area falls back to 1, which shows as "100%", and 0.25 shows as "25%".
        /// </summary>
        public string BackgroundAreaPercents => string.Format("{0:0.#}%", model.GetBackgroundStatus().MinimumBackgroundArea.GetValueOrDefault(1f) * 100f);

        /// <summary>
        /// Lets the view tell the 100% fallback apart from a measured area.
        /// </summary>
        public bool BackgroundAreaKnown => model.GetBackgroundStatus().MinimumBackgroundArea != null;

        public bool NeedsAttentionToBackgroundArea => model.GetBackgroundStatus().IsBackgroundAreaLow;

        public SlaveConnection SlaveClient => model;

        private void model_StatusChanged(object sender, EventArgs e)
        {
            ViewModelHelper.BeginInvokeOnMainThread(() =>
            {
                IsConnected = model.Status != SlaveStatus.NotConnected;
                // Only the EvaluatingBackground status sets this, and ShowStatistics then hides
                // statistics while evaluation runs.
                IsEvaluatingBackground = model.Status == SlaveStatus.EvaluatingBackground;
            });
        }

        private void model_FramesPerSecondChanged(object sender, EventArgs e)
        {
            ViewModelHelper.BeginInvokeOnMainThread(() =>
            {
                // These values are computed from the connection when read, so raising
                // notifications is all that is needed.
                OnPropertiesChanged(nameof(FrameRate), nameof(NeedsAttentionToFrameRate));
            });
        }

        private void model_BackgroundStatusChanged(object sender, EventArgs e)
        {
            ViewModelHelper.BeginInvokeOnMainThread(() =>
            {
                OnPropertiesChanged(nameof(NeedsAttentionToBackgroundArea), nameof(BackgroundAreaPercents), nameof(BackgroundAreaKnown), nameof(BackgroundNotEvaluated));
            });
        }
    }
}
