/*
 * Provides an attached boolean property for Fluent ScreenTips. Setting it true subscribes to
 * changes of the tip's Text and sizes the tip at once, and every later text change resizes the
 * tip. Setting it false removes that subscription.
 */
namespace Recorder.Views {
    using zensaNix;
    using System;
    using System.Windows;

    internal static class ScreenTipHelper {
        /// <summary>
        /// Uses the default value of bool, false, so tips are left unsized until the property is
        /// set true.
        /// </summary>
        public static readonly DependencyProperty AutoSelectWidthProperty = DependencyProperty.RegisterAttached(dk.cjv(-1276008882), typeof(bool), typeof(ScreenTipHelper), new PropertyMetadata(new PropertyChangedCallback(ScreenTipHelper.OnAutoSelectWidthChanged)));

        public static void SetAutoSelectWidth(Fluent.ScreenTip element, bool value) {
            element.SetValue(AutoSelectWidthProperty, value);
        }

        public static bool GetAutoSelectWidth(Fluent.ScreenTip element) {
            return (bool) element.GetValue(AutoSelectWidthProperty);
        }

        private static void OnAutoSelectWidthChanged(DependencyObject target, DependencyPropertyChangedEventArgs e) {
            Fluent.ScreenTip element = target as Fluent.ScreenTip;
            // The property can be set on any DependencyObject through SetValue, but targets that
            // are not ScreenTips are ignored.
            if (element == null) {
                return;
            }
            if (!GetAutoSelectWidth(element)) {
                ControlHelper.RemovePropertyValueChangedHandler(element, Fluent.ScreenTip.TextProperty, new EventHandler(ScreenTipHelper.OnTextChanged));
            } else {
                // Sizing right after subscribing covers text that is already set, since no text
                // change may follow.
                ControlHelper.AddPropertyValueChangedHandler(element, Fluent.ScreenTip.TextProperty, new EventHandler(ScreenTipHelper.OnTextChanged));
                ScreenTipHelper.UpdateWidth(element);
            }
        }

        private static void OnTextChanged(object sender, EventArgs e) {
            Fluent.ScreenTip element = (Fluent.ScreenTip) sender;
            if (GetAutoSelectWidth(element)) {
                ScreenTipHelper.UpdateWidth(element);
            }
        }

        private static void UpdateWidth(Fluent.ScreenTip screenTip) {
            // For example, text of 56 characters gives 350, while 55 characters, empty text or
            // null text (the null comparison is false) gives 250.
            if (screenTip.Text?.Length > 0x37) {
                screenTip.Width = 350.0;
            } else {
                screenTip.Width = 250.0;
            }
        }
    }
}
