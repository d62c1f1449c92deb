/*
 * Attached properties that make a control shake when its content or data context is swapped from
 * one value to another. Setting ShakeOnContentChange or ShakeOnDataContextChange to true
 * subscribes a change handler, and setting it back to false unsubscribes it. Both handlers call
 * ShakeElement, which reads the element's ShakeDirection attached property. The content path keeps
 * per-control state in the private PrevContentChange property between changes.
 */
using zensaNix;
using zensaNix.Animations;

using System;
using System.Windows;
using System.Windows.Controls;

namespace Views {
  internal static class Animations {
    /// <summary>
    /// Only a ContentControl may carry this property; the change callback throws for any other
    /// element.
    /// </summary>
    public static readonly DependencyProperty ShakeOnContentChangeProperty = DependencyProperty.RegisterAttached("ShakeOnContentChange", typeof(bool), typeof(Animations),
      new PropertyMetadata(false, OnShakeOnContentChangeChanged));

    /// <summary>
    /// Holds whether the control had content before the latest Content change, so the handler can
    /// tell a replacement apart from a first fill or a clear.
    /// </summary>
    private static readonly DependencyProperty PrevContentChangeProperty = DependencyProperty.RegisterAttached("PrevContentChange", typeof(bool), typeof(Animations),
     new PropertyMetadata(false));

    public static readonly DependencyProperty ShakeOnDataContextChangeProperty = DependencyProperty.RegisterAttached("ShakeOnDataContextChange", typeof(bool), typeof(Animations),
      new PropertyMetadata(false, OnShakeOnDataContextChangeChanged));

    /// <summary>
    /// Elements that never set this property shake to the left.
    /// </summary>
    public static readonly DependencyProperty ShakeDirectionProperty = DependencyProperty.RegisterAttached("ShakeDirection", typeof(ExpandDirection), typeof(Animations),
      new PropertyMetadata(ExpandDirection.Left));

    public static void SetShakeOnContentChange(ContentControl element, bool value) {
      element.SetValue(ShakeOnContentChangeProperty, value);
    }

    public static bool GetShakeOnContentChange(ContentControl element) {
      return (bool)element.GetValue(ShakeOnContentChangeProperty);
    }

    public static void SetShakeOnDataContextChange(FrameworkElement element, bool value) {
      element.SetValue(ShakeOnDataContextChangeProperty, value);
    }

    public static bool GetShakeOnDataContextChange(FrameworkElement element) {
      return (bool)element.GetValue(ShakeOnDataContextChangeProperty);
    }

    public static void SetShakeDirection(FrameworkElement element, ExpandDirection value) {
      element.SetValue(ShakeDirectionProperty, value);
    }

    public static ExpandDirection GetShakeDirection(FrameworkElement element) {
      return (ExpandDirection)element.GetValue(ShakeDirectionProperty);
    }

    /// <summary>
    /// The callback runs only when the value actually changes, so a true old value means the flag
    /// is being turned off, and a false old value with a true new value means it is being turned
    /// on.
    /// </summary>
    private static void OnShakeOnContentChangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
      ContentControl control = sender as ContentControl;
      if (control == null)
        throw new InvalidOperationException(ShakeOnContentChangeProperty.Name + " valid only on ContentControl");

      bool oldValue = (bool)e.OldValue;
      bool newValue = (bool)e.NewValue;

      if (oldValue) {
        ControlHelper.RemovePropertyValueChangedHandler(sender, ContentControl.ContentProperty, OnContentPropertyValueChanged);
        control.ClearValue(PrevContentChangeProperty);
      } else if (newValue) {
        // Store the current state before subscribing, so the first change is compared with the
        // content present when the flag was turned on.
        control.SetValue(PrevContentChangeProperty, control.HasContent);
        ControlHelper.AddPropertyValueChangedHandler(sender, ContentControl.ContentProperty, OnContentPropertyValueChanged);
      }
    }

    private static void OnContentPropertyValueChanged(object sender, System.EventArgs e) {
      ContentControl control = (ContentControl)sender;
      // Shakes only when content is replaced. Going from empty to A stores true without shaking, A
      // to B shakes, and B to null stores false without shaking.
      if ((bool)control.GetValue(PrevContentChangeProperty) && control.HasContent)
        ShakeElement(control);

      // Update after the check so that the next change is compared with this content.
      control.SetValue(PrevContentChangeProperty, control.HasContent);
    }

    private static void OnShakeOnDataContextChangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
      FrameworkElement control = sender as FrameworkElement;
      if (control == null)
        throw new InvalidOperationException(ShakeOnDataContextChangeProperty.Name + " valid only on ContentControl");

      bool oldValue = (bool)e.OldValue;
      bool newValue = (bool)e.NewValue;

      if (oldValue)
        control.DataContextChanged -= new DependencyPropertyChangedEventHandler(Control_DataContextChanged);
      else if (newValue)
        control.DataContextChanged += new DependencyPropertyChangedEventHandler(Control_DataContextChanged);
    }

    private static void Control_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
      FrameworkElement control = (FrameworkElement)sender;
      // Neither the first assignment of a data context nor clearing it shakes; only a swap between
      // two non-null values does.
      if (e.OldValue != null && e.NewValue != null)
        ShakeElement(control);
    }

    private static void ShakeElement(FrameworkElement element) {
      ExpandDirection direction = GetShakeDirection(element);
      // A quarter-second shake in the element's ShakeDirection.
      RenderTransformAnimations.Shake(element, direction, TimeSpan.FromSeconds(0.25), 0.1);
    }
  }
}
