/*
 * Exposes device property commands, the full and the easily accessible property view models, and
 * invalidation, with events for setup requests and for invalidated properties.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using cymeRo.Recorder.Settings;

namespace cymeRo.Recorder.ViewModel
{
    /// <summary>
    /// Provides access to settings of DevicePropertiesViewModel.
    /// </summary>
    internal interface IDevicePropertiesContext
    {
        ICommand SetupCommand { get; }
        ICommand ResetPropertiesCommand { get; }
        ICommand ShowPropertyDialogCommand { get; }
        bool HasAnyEnabledProperties { get; }
        IEnumerable<LocalPropertyViewModel> Properties { get; }
        IEnumerable<LocalPropertyViewModel> EasilyAccessibleProperties { get; }
        void InvalidateProperties();
        /// <summary>
        /// SetupRequested sits alongside SetupCommand, and PropertiesInvalidated alongside
        /// InvalidateProperties.
        /// </summary>
        event EventHandler SetupRequested;
        event EventHandler PropertiesInvalidated;
    }
}
