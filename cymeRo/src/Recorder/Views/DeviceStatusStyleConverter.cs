/*
 * Multi-value binding converter that picks one of three styles for a device from its status flags.
 * Convert finds the single IDeviceViewModel among the bound values and returns ErrorStyle if
 * IsErrorStatus is set, else WarningStyle if IsWarningStatus is set, else the normal style. The
 * three styles are held in fields that callers set beforehand through the accessors, and
 * converting back is not supported.
 */
namespace Recorder.Views {
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;


/// <summary>
/// DeviceStatusStyleConverter
/// </summary>
internal sealed class DeviceStatusStyleConverter : System.Windows.Data.IMultiValueConverter {
    
    /// <summary>
    /// Unset styles stay null, and Convert then returns null for that status.
    /// </summary>
    private System.Windows.Style normalStyle;
    
    private System.Windows.Style warningStyle;
    
    private System.Windows.Style errorStyle;
    
    public System.Windows.Style GetNormalStyle() {
        return this.normalStyle;
    }
    
    public void SetNormalStyle(System.Windows.Style style) {
        this.normalStyle = style;
    }
    
    public System.Windows.Style WarningStyle {
        get {
            return this.warningStyle;
        }
        set {
            this.warningStyle = value;
        }
    }
    
    public System.Windows.Style ErrorStyle {
        get {
            return this.errorStyle;
        }
        set {
            this.errorStyle = value;
        }
    }
    
    public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        // OfType drops nulls and values of other types, so extra bound values are ignored;
        // SingleOrDefault yields null when no device is present and throws
        // InvalidOperationException when two or more are.
        var device = System.Linq.Enumerable.SingleOrDefault(System.Linq.Enumerable.OfType<cymeRo.Recorder.ViewModel.IDeviceViewModel>(values));
        if (device == null) {
            return null;
        }
        // Error outranks warning: a device with both flags set gets ErrorStyle.
        if (!device.IsErrorStatus) {
            if (!device.IsWarningStatus) {
                return GetNormalStyle();
            }
            return WarningStyle;
        }
        return ErrorStyle;
    }
    
    public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
        throw new System.NotSupportedException();
    }
}
}
