/*
 * User control wrapping a named expander that opens itself when a bound flag turns true and closes
 * again when it turns false, but only if it was opened that way. The constructor binds the private
 * AutoExpand property to the data context, and its changes reach OnAutoExpandChanged;
 * expandedAutomatically records whether the current expansion came from there.
 * OnExpanderStateChanged mirrors the expander's state into the read-only IsExpanded property,
 * which other elements can read or bind to.
 */
namespace Recorder.Views {
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;


/// <summary>
/// ExpanderPanel
/// </summary>
public sealed partial class ExpanderPanel : System.Windows.Controls.UserControl {
    
    /// <summary>
    /// Defaults to false, so the callback first runs when the bound value becomes true.
    /// </summary>
    private static readonly System.Windows.DependencyProperty AutoExpandProperty = System.Windows.DependencyProperty.Register(ResourceLookup.but(589211845), typeof(System.Boolean), typeof(ExpanderPanel), new System.Windows.PropertyMetadata(false, new System.Windows.PropertyChangedCallback(OnAutoExpandChanged)));
    
    /// <summary>
    /// Written only through this key by the private IsExpanded setter; outside code reads it
    /// through IsExpandedReadOnlyProperty.
    /// </summary>
    private static readonly System.Windows.DependencyPropertyKey IsExpandedPropertyKey = System.Windows.DependencyProperty.RegisterReadOnly(ResourceLookup.but(589189035), typeof(System.Boolean), typeof(ExpanderPanel), new System.Windows.PropertyMetadata(false));
    
    public static readonly System.Windows.DependencyProperty IsExpandedReadOnlyProperty = IsExpandedPropertyKey.DependencyProperty;
    
    private bool expandedAutomatically;
    
    public ExpanderPanel() {
        this.InitializeComponent();
        // The binding has no source, so its path resolves against the panel's DataContext.
        System.Windows.Data.Binding binding = new System.Windows.Data.Binding(ResourceLookup.but(589211692));
        SetBinding(AutoExpandProperty, binding);
    }
    
    private static void OnAutoExpandChanged(System.Windows.DependencyObject sender, System.Windows.DependencyPropertyChangedEventArgs e) {
        ExpanderPanel panel = ((ExpanderPanel)(sender));
        System.Nullable<System.Boolean> newValue = ((System.Nullable<System.Boolean>)(e.NewValue));
        // Example: true while collapsed expands and sets the flag; true while already expanded, as
        // after a manual open, leaves the flag clear, so a later false does not close it.
        if (newValue == true) {
            if (!panel.expander.IsExpanded) {
                panel.expander.IsExpanded = true;
                // Set after the assignment above: if OnExpanderStateChanged runs during it, it
                // clears the flag because the mirrored IsExpanded is still false, and this line
                // restores it.
                panel.expandedAutomatically = true;
                return;
            }
        }
        else {
            if (newValue == false) {
                // Only an expansion this panel made is undone; the flag itself stays set until
                // OnExpanderStateChanged next sees a fresh expansion.
                if (panel.expandedAutomatically) {
                    panel.expander.IsExpanded = false;
                }
            }
        }
    }
    
    public bool IsExpanded {
        get {
            return ((bool)(GetValue(IsExpandedReadOnlyProperty)));
        }
        private set {
            SetValue(IsExpandedPropertyKey, value);
        }
    }
    
    private void OnExpanderStateChanged(object sender, System.Windows.RoutedEventArgs e) {
        // IsExpanded still holds the previous state here, so the flag is cleared only when the
        // expander opens from collapsed; a manual collapse keeps it.
        if (!IsExpanded) {
            this.expandedAutomatically = false;
        }
        IsExpanded = expander.IsExpanded;
    }
}
}
