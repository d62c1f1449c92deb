/*
 * Binds a screen's gyro view mode: reads and writes go straight to the screen's primary channel,
 * and setting it raises change notification.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using cymeRo.Core.Rendering;
using cymeRo.Rendering;
using System;
using cymeRo.ViewModel;

namespace cymeRo.Recorder.ViewModel
{
    internal class GyroScreenViewModel : ScreenControlsDataContextBase, IGyroScreenControlsDataContext
    {
        public GyroScreenViewModel(zensaNix.VideoPanel.VideoPanelScreen screen) : base(screen)
        {
        }

        /// <summary>
        /// Direct cast, so a primary channel of another type throws InvalidCastException on each
        /// access.
        /// </summary>
        private GyroVideoChannel GyroChannel => (GyroVideoChannel)Screen.PrimaryChannel;

        public IEnumerable<GyroViewKind> AvailableViews =>
            Enum.GetValues(typeof(GyroViewKind)).Cast<GyroViewKind>();

        public GyroViewKind View
        {
            get
            {
                return GyroChannel.View;
            }
            set
            {
                GyroChannel.View = value;
                // nameof yields "View", which matches this property's name for bindings.
                OnPropertyChanged(nameof(GyroChannel.View));
            }
        }
    }
    
}
