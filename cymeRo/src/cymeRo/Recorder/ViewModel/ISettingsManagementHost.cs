/*
 * Generic host that reports whether it manages a given device and hands callbacks its managed
 * devices and its settings collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using cymeRo.Recorder.Settings;


namespace cymeRo.Recorder.ViewModel;

internal interface ISettingsManagementHost<TDeviceViewModel, TDeviceSettings>
    where TDeviceViewModel : IDeviceViewModel
    where TDeviceSettings : SettingsBase
{
    bool IsManagingDevice(TDeviceViewModel device);
    void AccessManagedDevices(Action<IEnumerable<TDeviceViewModel>> action);
    /// <summary>
    /// The action receives an ICollection, so it may add or remove settings entries.
    /// </summary>
    void AccessSettings(Action<ICollection<TDeviceSettings>> action);
}
