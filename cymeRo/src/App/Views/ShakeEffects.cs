/*
 * Attached properties that make an element play a shake animation when its Content or DataContext
 * is replaced. Setting ShakeOnContentChange or ShakeOnDataContextChange to true subscribes a
 * change handler on that element, and setting it back to false removes the handler. The handlers
 * call Shake, which reads the element's ShakeDirection, Left by default. For content, a private
 * per-control flag records whether content was present before the latest change, so a shake
 * happens only when one content replaces another, not when an empty control is filled or a full
 * one is cleared.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using zensaNix;

namespace App.Views
{
    /// <summary>
    /// Provides attached properties for animations of <see cref="T:System.Windows.Controls.ContentControl" />.
    /// </summary>
    internal static class ShakeEffects
    {
        /// <summary>Identifies the ShakeOnContentChange attached property.</summary>
        public static readonly DependencyProperty ShakeOnContentChangeProperty =
            DependencyProperty.RegisterAttached(ResourceStrings.beu(-1791415439),
                typeof(bool), typeof(ShakeEffects), new PropertyMetadata(false, OnShakeOnContentChangeChanged));
        /// <summary>
        /// Private per-control state for the content handler: true when the control had content at
        /// its previous change. It is seeded when the feature is switched on and cleared when it is
        /// switched off.
        /// </summary>
        private static readonly DependencyProperty HadContentProperty =
            DependencyProperty.RegisterAttached(ResourceStrings.beu(-1791415468),
                typeof(bool), typeof(ShakeEffects), new PropertyMetadata(false));
        /// <summary>Identifies the ShakeOnDataContextChange attached property.</summary>
        public static readonly DependencyProperty ShakeOnDataContextChangeProperty =
            DependencyProperty.RegisterAttached(ResourceStrings.beu(-1791415497),
                typeof(bool), typeof(ShakeEffects), new PropertyMetadata(false, OnShakeOnDataContextChangeChanged));
        /// <summary>Identifies the ShakeDirection attached property.</summary>
        public static readonly DependencyProperty ShakeDirectionProperty =
            DependencyProperty.RegisterAttached(ResourceStrings.beu(-1791415530), typeof(ExpandDirection),
                typeof(ShakeEffects), new PropertyMetadata(ExpandDirection.Left));
        /// <summary>
        /// Sets value of the ShakeOnContentChange attached property to a specified <see cref="T:System.Windows.Controls.ContentControl" />.
        /// </summary>
        public static void SetShakeOnContentChange(ContentControl obj, bool value)
        {
            // SetValue calls OnShakeOnContentChangeChanged whenever the stored value actually
            // changes, and that callback adds or removes the handler.
            obj.SetValue(ShakeOnContentChangeProperty, value);
        }

        /// <summary>
        /// Gets value of the ShakeOnContentChange attached property to a specified <see cref="T:System.Windows.Controls.ContentControl" />.
        /// </summary>
        /// <returns>ShakeOnContentChange property value.</returns>
        public static bool GetShakeOnContentChange(ContentControl obj)
        {
            return (bool) obj.GetValue(ShakeOnContentChangeProperty);
        }

        /// <summary>
        /// Sets value of the ShakeOnDataContextChange attached property to a specified <see cref="T:System.Windows.FrameworkElement" />.
        /// </summary>
        public static void SetShakeOnDataContextChange(FrameworkElement obj, bool value)
        {
            obj.SetValue(ShakeOnDataContextChangeProperty, value);
        }

        /// <summary>
        /// Gets value of the ShakeOnDataContextChange attached property to a specified <see cref="T:System.Windows.FrameworkElement" />.
        /// </summary>
        /// <returns>ShakeOnDataContextChange property value.</returns>
        public static bool GetShakeOnDataContextChange(FrameworkElement obj)
        {
            return (bool) obj.GetValue(ShakeOnDataContextChangeProperty);
        }

        /// <summary>
        /// Sets value of the ShakeDirection attached property to a specified <see cref="T:System.Windows.FrameworkElement" />.
        /// </summary>
        public static void SetShakeDirection(FrameworkElement obj, ExpandDirection ShakeDirection)
        {
            obj.SetValue(ShakeDirectionProperty, ShakeDirection);
        }

        /// <summary>
        /// Gets value of the ShakeDirection attached property to a specified <see cref="T:System.Windows.FrameworkElement" />.
        /// </summary>
        /// <returns>ShakeDirection property value.</returns>
        public static ExpandDirection GetShakeDirection(FrameworkElement obj)
        {
            return (ExpandDirection) obj.GetValue(ShakeDirectionProperty);
        }

        private static void OnShakeOnContentChangeChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            ContentControl contentControl = dp as ContentControl;
            // The property works only on a ContentControl, so any other target fails at once with
            // an InvalidOperationException that names the property.
            if (contentControl == null)
                throw new InvalidOperationException(ResourceStrings.beu(-1791415549) + ShakeOnContentChangeProperty.Name + ResourceStrings.beu(-1791415309));
            bool? oldValue = (bool?) e.OldValue;
            bool? newValue = (bool?) e.NewValue;

            // Going from true to false removes the handler and clears the flag. The else branch
            // acts only when the new value is true, so other transitions do nothing.
            if (oldValue.GetValueOrDefault() == true && oldValue.HasValue)
            {
                ControlHelper.RemovePropertyValueChangedHandler(dp, ContentControl.ContentProperty, new EventHandler(OnContentChanged));
                contentControl.ClearValue(HadContentProperty);
            }
            else
            {
                if (!(newValue.GetValueOrDefault() == true & newValue.HasValue))
                    return;
                // Seeding the flag before subscribing means the first change is judged against the
                // content present when the feature was switched on.
                contentControl.SetValue(HadContentProperty, contentControl.HasContent);
                ControlHelper.AddPropertyValueChangedHandler(dp, ContentControl.ContentProperty, new EventHandler(OnContentChanged));
            }
        }

        private static void OnContentChanged(object sender, EventArgs e)
        {
            ContentControl contentControl = (ContentControl) sender;
            // Trace: empty to A does not shake and sets the flag to true; A to B shakes; B to
            // empty does not shake and sets the flag to false.
            if ((bool) contentControl.GetValue(HadContentProperty) && contentControl.HasContent)
                Shake(contentControl);
            // The flag is updated on every change, whether or not a shake happened, so the next
            // change is compared against this one.
            contentControl.SetValue(HadContentProperty, contentControl.HasContent);
        }

        private static void OnShakeOnDataContextChangeChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement frameworkElement = dp as FrameworkElement;
            // As with the content property, a target that is not a FrameworkElement throws.
            if (frameworkElement == null)
                throw new InvalidOperationException(ResourceStrings.beu(-1791415549) + ShakeOnDataContextChangeProperty.Name + ResourceStrings.beu(-1791415373));
            bool? oldValue = (bool?) e.OldValue;
            bool? newValue = (bool?) e.NewValue;

            if (oldValue.GetValueOrDefault() == true && oldValue.HasValue)
            {
                // Unlike the content case, no extra state is kept, so switching off only needs to
                // remove the event handler.
                frameworkElement.DataContextChanged -= new DependencyPropertyChangedEventHandler(OnDataContextChanged);
            }
            else
            {
                if (!(newValue.GetValueOrDefault() == true & newValue.HasValue))
                    return;
                frameworkElement.DataContextChanged += new DependencyPropertyChangedEventHandler(OnDataContextChanged);
            }
        }

        private static void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = (FrameworkElement) sender;
            // Setting a first DataContext does not shake, and neither does clearing it; only
            // swapping one non-null context for another does.
            if (e.OldValue == null || e.NewValue == null)
                return;
            Shake(element);
        }

        private static void Shake(FrameworkElement element)
        {
            // Direction is read at each shake, so a later change to ShakeDirection applies to the
            // next shake; the 0.25-second duration is fixed here.
            ExpandDirection shakeDirection = GetShakeDirection(element);
            zensaNix.Animations.RenderTransformAnimations.Shake(element, shakeDirection, TimeSpan.FromSeconds(0.25), 0.1);
        }
    }
}
