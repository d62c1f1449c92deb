/*
 * Wraps an expander that a bound boolean can open and close, while leaving user-opened expansion
 * alone. The constructor binds the private IsExpandedSource to a path on the data context. Its
 * change callback expands the inner expander and records in _expanded that the source opened it. A
 * later false collapses the expander only while that flag holds. OnExpandedDidChanged clears the
 * flag when an expansion starts from collapsed and mirrors the expander state into the read-only
 * IsExpanded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Views {
    public sealed partial class SyncedExpander : UserControl {
        public SyncedExpander() {
            InitializeComponent();

            var binding = new Binding(EncryptedResourceLoader.GetString(382271981));
            SetBinding(IsExpandedSourceProperty, binding);
        }

        static readonly DependencyProperty IsExpandedSourceProperty = DependencyProperty.Register(EncryptedResourceLoader.GetString(382271750), typeof(bool), typeof(SyncedExpander), new PropertyMetadata(false, OnIsExpandedSourceChanged));

        static readonly DependencyPropertyKey IsExpandedPropertyKey = DependencyProperty.RegisterReadOnly(EncryptedResourceLoader.GetString(382327380), typeof(bool), typeof(SyncedExpander), new PropertyMetadata(false));
        public static readonly DependencyProperty IsExpandedProperty = IsExpandedPropertyKey.DependencyProperty;

        static void OnIsExpandedSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var control = (SyncedExpander)d;
            if ((bool?)e.NewValue == true) {
                if (!control.expander.IsExpanded) {
                    control.expander.IsExpanded = true;
                    // Set after expanding, so a change handler that runs during the expansion and
                    // clears the flag cannot undo it.
                    control._expanded = true;
                }
            } else if (e.NewValue is false && control._expanded) {
                control.expander.IsExpanded = false;
            }
        }

        public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); private set => SetValue(IsExpandedPropertyKey, value); }

        void OnExpandedDidChanged(object sender, RoutedEventArgs e) {
            // An expansion from collapsed clears the flag, so a user expansion is not closed by
            // the source later turning false.
            if (!IsExpanded) _expanded = false;
            IsExpanded = expander.IsExpanded;
        }

        bool _expanded;
    }
}
